/*
 * Holds raw name bytes, a uint m_key and a float m_factor.
 */
namespace MMDMotionFilter
{
    struct MMDMorphData
    {
	    public byte[] m_name ;  
	    public uint   m_key  ;
	    public float  m_factor;
        
    }
}
