namespace MMDMotionFilter
{
    /// <summary>
    /// One camera keyframe with frame, position, distance and rotation in radians.
    /// </summary>
    struct MMDCameraData
    {
	    public uint   m_key;		// 時間
	    public float  m_xTrance;	// X平行移動量
	    public float  m_yTrance;	// Y平行移動量 
	    public float  m_zTrance;	// Z平行移動量
	    public float  m_zoom;		// 距離
	    public float  m_xRot;		// X軸回転[rad]
	    public float  m_yRot;		// Y軸回転[rad]
	    public float  m_zRot;		// Z軸回転[rad]
        public byte[] m_pad;

    }
}
