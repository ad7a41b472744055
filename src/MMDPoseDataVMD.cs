/*
 * Holds one bone keyframe with a byte-array name and padding, an unsigned frame key, float
 * translation and two sets of rotation values. compare sorts keyframes by m_key with nulls first,
 * and copy duplicates every field. set, add and sub act only on translation and on m_roll, m_pitch
 * and m_yaw.
 */
namespace MMDMotionFilter {
    class MMDPoseDataVMD {
        public byte[] m_pad;
        public byte[] m_name;              // ボーンの名前
        public uint m_key;                 // フレームが入る
        public float m_xTrance;            // x方向への移動量
        public float m_yTrance;            // y方向への移動量
        public float m_zTrance;            // z方向への移動量
        /// <summary>
        /// None of set, add or sub read or write m_qua, m_xRot, m_yRot or m_zRot; only copy carries
        /// them over.
        /// </summary>
        public float m_qua;
        public float m_xRot;
        public float m_yRot;
        public float m_zRot;
        public float m_roll;
        public float m_pitch;
        public float m_yaw;

        public MMDPoseDataVMD() {
        }
        public MMDPoseDataVMD( MMDPoseDataVMD data ) {
            copy( data );
        }

        /*
         * 並び替え用比較メソッド
         */
        public static int compare( MMDPoseDataVMD x, MMDPoseDataVMD y ) {
            if ( x == null && y == null ) {
                return 0;
            }
            if ( x == null ) {
                return -1;
            }
            if ( y == null ) {
                return 1;
            }
            // Same ordering as MMDPoseData.compare, applied to the unsigned frame key.
            if ( x.m_key < y.m_key ) {
                return -1;
            } else if ( x.m_key > y.m_key ) {
                return 1;
            } else {
                return 0;
            }
        }

        /*
         * 自身へのコピー
         */
        public void copy( MMDPoseDataVMD data ) {
            m_key = data.m_key;
            // After this, m_pad and m_name are the same arrays in both objects, so writing a byte
            // through either one changes the other.
            m_pad = data.m_pad;
            m_name = data.m_name; // 配列は参照のコピー
            m_xTrance = data.m_xTrance;
            m_yTrance = data.m_yTrance;
            m_zTrance = data.m_zTrance;
            m_qua = data.m_qua;
            m_xRot = data.m_xRot;
            m_yRot = data.m_yRot;
            m_zRot = data.m_zRot;
            m_roll = data.m_roll;
            m_pitch = data.m_pitch;
            m_yaw = data.m_yaw;
        }

        /*
        * 値設定
        */
        public void set( float xt, float yt, float zt, float roll, float pitch, float yaw ) {
            // Overwrites the six values; for example, set(0,0,0,0,0,0) followed by
            // add(1,0,0,0,0,90) leaves x translation 1 and m_yaw 90.
            m_xTrance = xt;
            m_yTrance = yt;
            m_zTrance = zt;
            m_roll = roll;
            m_pitch = pitch;
            m_yaw = yaw;
        }

        /*
        * 足しあわせる
        */
        public void add( float dxt, float dyt, float dzt, float droll, float dpitch, float dyaw ) {
            m_xTrance += dxt;
            m_yTrance += dyt;
            m_zTrance += dzt;
            m_roll += droll;
            m_pitch += dpitch;
            m_yaw += dyaw;
        }
        public void add( MMDPoseDataVMD dPose ) {
            add( dPose.m_xTrance, dPose.m_yTrance, dPose.m_zTrance, dPose.m_roll, dPose.m_pitch, dPose.m_yaw );
        }

        /*
         * 引き算する
         */
        public void sub( float dxt, float dyt, float dzt, float droll, float dpitch, float dyaw ) {
            // Float arithmetic; subtracting what add added returns the values up to rounding.
            m_xTrance -= dxt;
            m_yTrance -= dyt;
            m_zTrance -= dzt;
            m_roll -= droll;
            m_pitch -= dpitch;
            m_yaw -= dyaw;
        }
        public void sub( MMDPoseDataVMD dPose ) {
            sub( dPose.m_xTrance, dPose.m_yTrance, dPose.m_zTrance, dPose.m_roll, dPose.m_pitch, dPose.m_yaw );
        }
    }
}
