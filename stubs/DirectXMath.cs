// Stands in for Managed DirectX's math types (Microsoft.DirectX), which no registry serves here
// and which could not load under Mono: only the members this program calls, in Direct3D's
// convention (row vectors), handing the math on to System.Numerics, which uses the same one.
namespace Microsoft.DirectX
{
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        // Roll about Z, then pitch about X, then yaw about Y.
        public static Quaternion RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return From(System.Numerics.Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll));
        }

        static Quaternion From(System.Numerics.Quaternion q)
        {
            Quaternion r;
            r.X = q.X;
            r.Y = q.Y;
            r.Z = q.Z;
            r.W = q.W;
            return r;
        }
    }

    public struct Matrix
    {
        public float M12;
        public float M22;
        public float M31;
        public float M32;
        public float M33;

        public static Matrix RotationQuaternion(Quaternion q)
        {
            System.Numerics.Matrix4x4 m = System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(q.X, q.Y, q.Z, q.W));
            Matrix r;
            r.M12 = m.M12;
            r.M22 = m.M22;
            r.M31 = m.M31;
            r.M32 = m.M32;
            r.M33 = m.M33;
            return r;
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public float Length()
        {
            return new System.Numerics.Vector2(X, Y).Length();
        }
    }
}
