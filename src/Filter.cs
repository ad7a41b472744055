/*
 * Reads a text motion listing, groups its pose lines by name, and writes it back. loadByFile keeps
 * the three header lines and everything after the pose block verbatim, and parses the counted pose
 * lines into per-name MMDPoseData lists. toFile writes the header, then the poses, then the
 * trailer. Both methods close the stream they are given, and loading appends to existing state, so
 * clear() belongs between loads.
 */
using System;
using System.Collections.Generic;

namespace MMDMotionFilter
{
    class Filter
    {
        List<string> m_firstLineList = new List<string>();
        List<string> m_endLineList = new List<string>();

        /// <summary>
        /// Each name maps to a List&lt;MMDPoseData&gt; of its poses in file order.
        /// </summary>
        System.Collections.Hashtable m_partTable = new System.Collections.Hashtable();

        /*
         * ファイル読み込み格納
         */
        public bool loadByFile(System.IO.StreamReader sr)
        {
            try
            {
                // 最初の3行は書き出し用にそのまま保持する
                for (int i = 0; i < 3; i++)
                {
                    m_firstLineList.Add(sr.ReadLine());
                }
                // If the third line is "2", the next two lines become poses and all later ones go
                // to m_endLineList; a non-numeric count throws into the catch below.
                int num = Convert.ToInt32(m_firstLineList[m_firstLineList.Count - 1]);
                for (int i = 0; i < num; i++)
                {
                    MMDPoseData dPose = new MMDPoseData();
                    dPose.setByString(sr.ReadLine());

                    if (m_partTable.ContainsKey(dPose.m_nameStr))
                    {
                        List<MMDPoseData> tmpList = (List<MMDPoseData>)m_partTable[dPose.m_nameStr];
                        tmpList.Add(dPose);
                    }
                    else
                    {
                        List<MMDPoseData> tmpList = new List<MMDPoseData>();
                        tmpList.Add(dPose);
                        m_partTable.Add(dPose.m_nameStr, tmpList);
                    }
                }
                while (!sr.EndOfStream)
                {
                    m_endLineList.Add(sr.ReadLine());
                }
            }
            catch
            {
                // Lines stored before a failure stay in the lists until clear() is called.
                System.Windows.Forms.MessageBox.Show("ファイルの読み込みエラー");
                sr.Close();
                return false;
            }
            sr.Close();
            return true;
        }

        /*
         * クリア
         */
        public void clear()
        {
            m_partTable.Clear();
            m_firstLineList.Clear();
            m_endLineList.Clear();
        }
        /*
         * ファイル吐き出し
         */
        public bool toFile(System.IO.StreamWriter sw)
        {

            // 最初の行から数行吐き出し
            for (int i = 0; i < m_firstLineList.Count; i++)
            {
                sw.WriteLine(m_firstLineList[i]);
                
            }

            // キーワードごとに吐き出していく
            foreach ( String key in m_partTable.Keys )
            {
                // Hashtable keys come out in hash order, not file order, so names may be reordered
                // while each group keeps its read order.
                List<MMDPoseData> tmpList = (List<MMDPoseData>)m_partTable[key];

                for (int i = 0; i < tmpList.Count; i++)
                {
                    sw.WriteLine(tmpList[i].toString());
                }
            }

            // 最後
            for ( int i = 0; i < m_endLineList.Count; i++ )
            {
                sw.WriteLine( m_endLineList[i] );
                
            }
            sw.Close();
            return true;
        }
    }
}
