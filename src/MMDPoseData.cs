/*
 * Holds one pose line of the text motion format: a name, an integer frame key, three translation
 * and three rotation values, and a trailing id string. setByString parses a line into these
 * fields, and toString rebuilds it in the same nine-field order, so a line survives a load and
 * write. compare orders poses by key, and copy, set, add and sub change the stored values.
 */
namespace MMDMotionFilter {
    class MMDPoseData {
        public string m_idStr;
        public string m_nameStr;
        public int    m_key;
        public double m_xTrance;
        public double m_yTrance;
        public double m_zTrance;
        public double m_xRot;
        public double m_yRot;
        public double m_zRot;

        public MMDPoseData() {
        }
        public MMDPoseData(MMDPoseData data) {
            copy( data );
        }

        /*
         * 並び替え用比較メソッド
         */
        public static int compare( MMDPoseData x, MMDPoseData y ) {
            // Nulls sort before any pose; otherwise only m_key decides, so equal keys compare as 0
            // whatever their values. The signature fits Comparison<MMDPoseData>.
            if ( x == null && y == null ) {
                return 0;
            }
            if ( x == null ) {
                return -1;
            }
            if ( y == null ) {
                return 1;
            }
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
        public void copy( MMDPoseData data ) {
            // All fields are value types or immutable strings, so the copy shares nothing mutable
            // with the source.
            m_key = data.m_key;
            m_idStr = data.m_idStr;
            m_nameStr = data.m_nameStr;
            m_xTrance = data.m_xTrance;
            m_yTrance = data.m_yTrance;
            m_zTrance = data.m_zTrance;
            m_xRot = data.m_xRot;
            m_yRot = data.m_yRot;
            m_zRot = data.m_zRot;
        }

        /*
        * 値設定
        */
        public void set( double xt, double yt, double zt, double xr, double yr, double zr ) {
            m_xTrance = xt;
            m_yTrance = yt;
            m_zTrance = zt;
            m_xRot = xr;
            m_yRot = yr;
            m_zRot = zr;
        }

        /*
        * 足しあわせる
        */
        public void add( double dxt, double dyt, double dzt, double dxr, double dyr, double dzr ) {
            // Componentwise, so a translation of (1,2,3) after add(1,0,0,0,0,0) becomes (2,2,3);
            // name, key and id are untouched.
            m_xTrance += dxt;
            m_yTrance += dyt;
            m_zTrance += dzt;
            m_xRot += dxr;
            m_yRot += dyr;
            m_zRot += dzr;
        }
        public void add( MMDPoseData dPose ) {
            add( dPose.m_xTrance, dPose.m_yTrance, dPose.m_zTrance, dPose.m_xRot, dPose.m_yRot, dPose.m_zRot );
        }

        /*
         * 引き算する
         */
        public void sub( double dxt, double dyt, double dzt, double dxr, double dyr, double dzr ) {
            // Subtracting what add added restores the values up to floating-point rounding.
            m_xTrance -= dxt;
            m_yTrance -= dyt;
            m_zTrance -= dzt;
            m_xRot -= dxr;
            m_yRot -= dyr;
            m_zRot -= dzr;
        }
        public void sub( MMDPoseData dPose ) {
            sub( dPose.m_xTrance, dPose.m_yTrance, dPose.m_zTrance, dPose.m_xRot, dPose.m_yRot, dPose.m_zRot );
        }

        /*
         * 文字列を返す
         */
        public string toString() {
            return  m_nameStr + "," +
                    m_key.ToString() + "," +
                    m_xTrance + "," +
                    m_yTrance + "," +
                    m_zTrance + "," +
                    m_xRot + "," +
                    m_yRot + "," +
                    m_zRot + "," +
                    m_idStr;
        }

        /*
        * 文字列から情報をセットする
        */
        public bool setByString( string str ) {
            System.Text.RegularExpressions.Regex reg;
            // Matches nine comma-separated fields with no spaces or commas inside them; Match
            // takes the first such run, so surrounding text is ignored. For example,
            // "a,10,1.5,0,0,0,0,0,b" gives name "a", key 10, x translation 1.5 and id "b".
            reg = new System.Text.RegularExpressions.Regex( "(?<1>[^ ,]+),(?<2>[^ ,]+),(?<3>[^ ,]+),(?<4>[^ ,]+),(?<5>[^ ,]+),(?<6>[^ ,]+),(?<7>[^ ,]+),(?<8>[^ ,]+),(?<9>[^ ,]+)" );
            System.Text.RegularExpressions.Match match;
            match = reg.Match( str );

            // With no match every group value is empty and Convert.ToInt32 throws, so true is
            // returned only after all nine fields parsed.
            m_nameStr = match.Groups[1].Value;
            m_key = System.Convert.ToInt32( match.Groups[2].Value );
            m_xTrance = System.Convert.ToDouble( match.Groups[3].Value );
            m_yTrance = System.Convert.ToDouble( match.Groups[4].Value );
            m_zTrance = System.Convert.ToDouble( match.Groups[5].Value );
            m_xRot = System.Convert.ToDouble( match.Groups[6].Value );
            m_yRot = System.Convert.ToDouble( match.Groups[7].Value );
            m_zRot = System.Convert.ToDouble( match.Groups[8].Value );
            m_idStr = match.Groups[9].Value;

            return true;
        }
    }
}
