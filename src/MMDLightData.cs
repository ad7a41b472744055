/*
 * Plain data record: a uint m_key, then seven float fields for translation, m_zoom and rotation.
 */
namespace MMDMotionFilter
{
    struct MMDLightData
    {
        public uint m_key;
        public float m_xTrance;
        public float m_yTrance;
        public float m_zTrance;
        public float m_zoom;
        public float m_xRot;
        public float m_yRot;
        public float m_zRot;
    }
}
