/*
 * Loads a motion file into per-bone lists of keyframes, marks a range of frames, then smooths,
 * thins or retimes only the marked frames before writing the file back. loadByFile groups records
 * by decoded bone name in m_partTable and turns each rotation quaternion into roll, pitch and yaw;
 * toFile turns them back into quaternions and appends the trailing bytes that load kept.
 * setKeyScope or setKeyScopeAllTrue must run after loading and before sliming, filtering, setSpeed
 * or changeSpeed, since those index m_keys by frame number. setSpeed only computes new frame
 * numbers; changeSpeed applies them. sliming, filtering and changeSpeed each replace m_partTable
 * with a newly built table.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.DirectX;
using System.Text.RegularExpressions;

namespace MMDMotionFilter
{
    /// <summary>
    /// Per-frame flags for the selected frame range; index is the frame number, from 0 to
    /// lastFrame() inclusive.
    /// </summary>
    struct MMDKeyData
    {
        /// <summary>
        /// True when the frame is inside the selection, so filters, thinning and speed changes act
        /// on keys at that frame.
        /// </summary>
        public bool isFiltering;
        /// <summary>
        /// Frame number this frame maps to after retiming; the scope setters start it equal to the
        /// index, setSpeed rewrites it and changeSpeed applies it to the keys.
        /// </summary>
        public uint convertedNum;
    }

    /// <summary>
    /// Holds one motion file's header, its keyframes grouped by bone and the frame selection, and
    /// runs every edit on them in memory.
    /// </summary>
    class FilterVMD
    {
        /// <summary>
        /// π as a float, used to move roll and yaw by half a turn in the near-vertical pitch case
        /// of loadByFile.
        /// </summary>
        private const float D3DX_PI = (float)(System.Math.PI);

        /// <summary>
        /// Raw 26 header bytes; their text picks the actor-name width on load, and they are written
        /// back unchanged.
        /// </summary>
        private byte[] m_header;
        /// <summary>
        /// The 4 bytes after the header, copied through as read.
        /// </summary>
        private byte[] m_headerPad;
        /// <summary>
        /// Actor name bytes, 10 or 20 long depending on the header, written back unchanged.
        /// </summary>
        private byte[] m_actorName;
        /// <summary>
        /// Record count read from the file; toFile recomputes it from the lists before writing.
        /// </summary>
        private uint m_motionNum;
        /// <summary>
        /// Selection and retiming data indexed by frame number; null until setKeyScope or
        /// setKeyScopeAllTrue runs.
        /// </summary>
        private MMDKeyData[] m_keys;
        /// <summary>
        /// Every byte after the last motion record, kept so toFile can append it verbatim.
        /// </summary>
        private List<byte> m_endByteList = new List<byte>();

        /// <summary>
        /// Maps each decoded bone name to a List&lt;MMDPoseDataVMD&gt; of that bone's keyframes;
        /// every reader casts values back to that list type.
        /// </summary>
        private Hashtable m_partTable = new Hashtable();

        /// <summary>
        /// Reads the whole file into the fields, returning false on an unrecognised header or a
        /// read error. Records are appended to whatever m_partTable already holds, so clear() is
        /// needed before loading a second file.
        /// </summary>
        public bool loadByFile(string fname)
        {
            FileStream       file;
            BinaryReader     reader;
            
            // FileMode.Open needs an existing file; the stream is owned by reader and closed
            // through it on each return path below.
            file = new FileStream( fname,FileMode.Open );
            reader = new BinaryReader( file );

            try
            {
                m_header    = reader.ReadBytes( 26 );
                m_headerPad = reader.ReadBytes( 4 );

                // The header is decoded only for the substring test; the raw bytes are what gets
                // written back.
                string header = Encoding.GetEncoding("shift_jis").GetString(m_header);

                // A header whose text contains "file" is followed by a 10-byte actor name, one
                // containing "0002" by a 20-byte name; any other header is rejected before more is
                // read.
                if (header.Contains("file"))
                {
                    m_actorName = reader.ReadBytes(10);
                }
                else if (header.Contains("0002"))
                {
                    m_actorName = reader.ReadBytes(20);
                }
                else
                {
                    reader.Close();
                    return false;
                }

                // Number of fixed-size motion records that follow.
                m_motionNum = reader.ReadUInt32();

                // Each record is 111 bytes: 15-byte name, uint frame, three translation floats, a
                // quaternion as x, y, z, w, and 64 further bytes kept in m_pad.
                for (int j = 0; j < m_motionNum; j++)
                {
                    MMDPoseDataVMD data = new MMDPoseDataVMD();
                    data.m_name      = reader.ReadBytes( 15 );
                    data.m_key       = reader.ReadUInt32();
                    data.m_xTrance   = reader.ReadSingle();
                    data.m_yTrance   = reader.ReadSingle();
                    data.m_zTrance   = reader.ReadSingle();
                    data.m_xRot      = reader.ReadSingle();
                    data.m_yRot      = reader.ReadSingle();
                    data.m_zRot      = reader.ReadSingle();
                    data.m_qua       = reader.ReadSingle();
                    data.m_pad       = reader.ReadBytes( 64 );

                    // The rotation is held as three angles so filters can work on plain numbers;
                    // toFile rebuilds it with Quaternion.RotationYawPitchRoll, whose matrix layout
                    // the extraction below reads.
                    Quaternion q = new Quaternion();
                    q.X = data.m_xRot;
                    q.Y = data.m_yRot;
                    q.Z = data.m_zRot;
                    q.W = data.m_qua;
                    
                    Matrix m = Matrix.RotationQuaternion( q );
                    // Roll comes from M12 and M22, pitch from −M32, yaw from M31 and M33 of the
                    // rotation matrix.
                    data.m_roll  = (float)System.Math.Atan2( m.M12,m.M22 );
                    data.m_pitch = (float)System.Math.Asin( -m.M32 );
                    data.m_yaw   = (float)System.Math.Atan2( m.M31,m.M33 );
                    // When cos(pitch) is about zero the pitch is near ±90° and these matrix
                    // entries no longer separate roll from yaw; both are shifted by half a turn,
                    // with the sign taken from M12 and M31.
                    if( (float)System.Math.Abs( System.Math.Cos( data.m_pitch ) ) < 0.000001f )
                    {
                        data.m_roll  += (m.M12 > 0.0f ) ? D3DX_PI : -D3DX_PI;
                        data.m_yaw   += (m.M31 > 0.0f)  ? D3DX_PI : -D3DX_PI;
                    }

                    // Name bytes are decoded as Shift_JIS to key the table; records with the same
                    // decoded name share one list in file order.
                    string name = Encoding.GetEncoding("shift_jis").GetString( data.m_name );
                    if (m_partTable.ContainsKey(name))
                    {
                        List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[name];
                        list.Add(data);
                    }
                    else
                    {
                        List<MMDPoseDataVMD> list = new List<MMDPoseDataVMD>();
                        list.Add( data );
                        m_partTable.Add( name, list );
                    }
                }

                // Trailing data is read byte by byte to the end of the stream; a read error here
                // stops the copy without failing the load.
                try
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        m_endByteList.Add(reader.ReadByte());
                    }
                }
                catch { }

            }
            catch
            {
                // Any failure while parsing, such as a truncated record, shows a message box and
                // returns false; records already added stay in m_partTable.
                MessageBox.Show("ファイルの読み込みエラー");
                reader.Close();
                return false;  
            }
            
            reader.Close();

            return true;
        }

        /// <summary>
        /// Parses a comma-separated list of frames and "a-b" ranges and marks them in a fresh
        /// m_keys. Example: "0,10-12,20-15" selects frames 0, 10, 11 and 12, and the reversed range
        /// is skipped. An entry that fails to convert returns false before m_keys is touched. Must
        /// follow loading, since the array size comes from lastFrame().
        /// </summary>
        public bool setKeyScope(string scopeStr)
        {
            string[] keyScope = scopeStr.Split(new char[] { ',' });
            List<int> scopeList  = new List<int>();
            List<int[]> rangeList = new List<int[]>();

            for (int i = 0; i < keyScope.Length; i++)
            {
                try
                {
                    if (keyScope[i].Contains('-'))
                    {
                        // Only the first digits-dash-digits run of the entry is used; an entry
                        // with a dash that does not match, such as a negative number, makes the
                        // conversion below throw.
                        Regex ptn = new Regex(@"(?<1>[0-9]+)-(?<2>[0-9]+)");
                        Match mt = ptn.Match(keyScope[i]);

                        int[] range = { Convert.ToInt32(mt.Groups[1].Value), Convert.ToInt32(mt.Groups[2].Value) };
                        // A reversed range selects nothing; a range of one frame is handled as a
                        // single frame.
                        if (range[0] > range[1])
                        {
                            // nop
                        }
                        else if (range[0] == range[1])
                        {
                            scopeList.Add(range[0]);
                        }
                        else
                        {
                            rangeList.Add(range);
                        }
                    }
                    else
                    {
                        scopeList.Add(Convert.ToInt32(keyScope[i]));
                    }
                }
                catch
                {
                    return false;
                }
            }
            // Rebuilt on every call, so earlier selections are discarded; frames beyond
            // lastFrame() are ignored.
            m_keys = new MMDKeyData[lastFrame()+1];
            for (int j = 0; j < m_keys.Length; j++)
            {
                m_keys[j].isFiltering  = false;
                m_keys[j].convertedNum = (uint)j;
            }
            for (int j = 0; j < scopeList.Count; j++)
            {
                // Frame numbers at or beyond the array length are dropped without error.
                if (scopeList[j] < m_keys.Length)
                {
                    m_keys[scopeList[j]].isFiltering = true;
                }
            }
            for (int j = 0; j < rangeList.Count; j++)
            {
                // The upper bound is inclusive, hence the +1.
                for (int k = rangeList[j][0]; k < rangeList[j][1] + 1; k++)
                {
                    if (k < m_keys.Length)
                    {
                        m_keys[k].isFiltering = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Marks every frame from 0 to lastFrame() with an identity frame mapping, so later edits
        /// apply to the whole motion.
        /// </summary>
        public bool setKeyScopeAllTrue()
        {
            m_keys = new MMDKeyData[lastFrame() + 1];
            for (int j = 0; j < m_keys.Length; j++)
            {
                m_keys[j].isFiltering  = true;
                m_keys[j].convertedNum = (uint)j;
            }
            
            return true;
        }

        /// <summary>
        /// The last frame that m_keys must cover: the largest frame number of any key.
        /// </summary>
        private uint lastFrame()
        {
            // Starting at 0 means an empty table still yields a one-element m_keys.
            uint last = 0;
            foreach (List<MMDPoseDataVMD> list in m_partTable.Values)
            {
                foreach (MMDPoseDataVMD data in list)
                {
                    last = System.Math.Max(last, data.m_key);
                }
            }
            return last;
        }

        /// <summary>
        /// Fills convertedNum for every frame without touching keyframes; changeSpeed applies it
        /// later. Selected runs advance 1/speed per source frame, unselected runs advance one.
        /// Example with speed 2 and frames 2–5 selected: frames 0 and 1 map to 0 and 1, frame 2
        /// starts a run at 2, then 3→2, 4→3, 5→3, and frame 6 starts a new run at 4.
        /// </summary>
        public bool setSpeed(double speed)
        {
            bool   lastState = m_keys[0].isFiltering;
            uint   start     = 0;
            uint   current   = 0;

            // Frame 0 is the origin of the first run, whose current and start are both 0.
            m_keys[0].convertedNum = 0;
            for (int i = 1; i < m_keys.Length; i++)
            {
                // A run boundary is wherever the flag changes; the new run starts one frame after
                // the previous frame's converted number.
                if ((!lastState && m_keys[i].isFiltering) || (lastState && !m_keys[i].isFiltering))
                {
                    current = m_keys[i-1].convertedNum + 1;
                    start   = (uint)i;
                }

                if (m_keys[i].isFiltering)
                {
                    // (i - start) / speed is a double truncated to uint, so speed 2 puts two
                    // source frames on each new frame and speed 0.5 places them two frames apart.
                    m_keys[i].convertedNum = current + (uint)((i - start) / speed);
                }
                else
                {
                    // Unselected frames keep one-to-one spacing, shifted only by how much earlier
                    // runs shrank or grew.
                    m_keys[i].convertedNum = current + (uint)(i - start);
                }

                lastState = m_keys[i].isFiltering;
            }
            return true;
        }
        
        /// <summary>
        /// MEAN, WEIGHT_MEAN and MEDIAN have cases only in filtering; the SLIM_ values have cases
        /// only in sliming.
        /// </summary>
        public enum FilterMethod
        {
            MEAN = 0,
            WEIGHT_MEAN,
            MEDIAN,
            SLIM_SIMPLE,
            SLIM_EXTREMUM,
            SLIM_EXTREMUM_AUTO
        }

        /// <summary>
        /// Removes keyframes from each bone list. Lists are sorted first so that neighbouring keys
        /// in the list are neighbouring frames; m_keys is indexed by each key's frame number.
        /// </summary>
        public bool sliming(FilterMethod method, double[] dparams)
        {
            // SLIM_SIMPLE reads dparams[0] as a step, SLIM_EXTREMUM reads dparams[0] and
            // dparams[1] as translation and rotation thresholds, and SLIM_EXTREMUM_AUTO reads them
            // as fractions. The new table is assigned only at the end, so a return false leaves
            // m_partTable in place, though lists already visited have been sorted. For a method
            // without a case here, no bone is added to newTable.
            Hashtable newTable = new Hashtable();

            foreach (string key in m_partTable.Keys)
            {
                List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[key];
                list.Sort( new Comparison<MMDPoseDataVMD>(MMDPoseDataVMD.compare) );

                switch (method)
                {
                    case FilterMethod.SLIM_SIMPLE:
                        {
                            if (dparams.Length < 1) return false;

                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();
                            // Keeps every unselected key and, among selected ones, those whose
                            // position in the sorted list is a multiple of interval. Example with
                            // interval 3: positions 0, 3, 6 and so on survive, counted over all
                            // keys of the bone.
                            int interval = (int)dparams[0];
                                                        
                            for (int i = 0; i < list.Count; i++)
                            {
                                if(!m_keys[list[i].m_key].isFiltering || i % interval == 0)
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                            }
                            newTable.Add(key, newList);
                        }
                        break;
                   case FilterMethod.SLIM_EXTREMUM:
                         {
                            if (dparams.Length < 2) return false;
                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();
                            // The first key is always kept, and the last as well when there are
                            // two or more, since each lacks a neighbour on one side.
                            newList.Add(new MMDPoseDataVMD(list[0]));
                            for (int i = 1; i < list.Count-1; i++)
                            {
                                if(!m_keys[list[i].m_key].isFiltering)
                                {
                                    newList.Add( new MMDPoseDataVMD(list[i]) );
                                    continue;
                                }

                                // The add and sub calls build previous + next − 2 × current, a
                                // second difference near zero where motion is steady. Example: x
                                // values 0, 1, 2 give 0, so the middle key adds nothing.
                                MMDPoseDataVMD tmp = new MMDPoseDataVMD(list[i]);
                                tmp.add(list[i-1]);
                                tmp.add(list[i+1]);
                                tmp.sub(list[i]);
                                tmp.sub(list[i]);
                                tmp.sub(list[i]);
                                double xyzLength = System.Math.Sqrt(System.Math.Pow(tmp.m_xTrance, 2) + System.Math.Pow(tmp.m_yTrance, 2) + System.Math.Pow(tmp.m_zTrance, 2));
                                double rpyLength = System.Math.Sqrt(System.Math.Pow(tmp.m_roll, 2) + System.Math.Pow(tmp.m_pitch, 2) + System.Math.Pow(tmp.m_yaw, 2));
                                // A selected key survives when either its translation change
                                // exceeds dparams[0] or its roll/pitch/yaw change exceeds
                                // dparams[1].
                                if (System.Math.Abs(xyzLength) > dparams[0] || System.Math.Abs(rpyLength) > dparams[1])
                                {
                                    newList.Add( new MMDPoseDataVMD(list[i]) );
                                }

                                
                            }
                            // The Count > 1 check keeps a one-key list from getting its only key
                            // twice.
                            if (list.Count > 1) newList.Add(new MMDPoseDataVMD(list[list.Count-1]));
                            newTable.Add(key, newList);
                        }
                        break;
                    case FilterMethod.SLIM_EXTREMUM_AUTO:
                        {
                            // A first pass measures second-difference costs of the selected inner
                            // keys and picks thresholds as quantiles of them. A second pass keeps
                            // a key when any cost rose from the previous measured key by more than
                            // its threshold.
                            if (dparams.Length < 2) return false;

                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();
                            List<Vector2> rollVectorList = new List<Vector2>();
                            List<Vector2> pitchVectorList = new List<Vector2>();
                            List<Vector2> yawVectorList = new List<Vector2>();

                            List<double> xCost = new List<double>();
                            List<double> yCost = new List<double>();
                            List<double> zCost = new List<double>();
                            List<double> xyzCost = new List<double>();

                            List<float> rollCost = new List<float>();
                            List<float> pitchCost = new List<float>();
                            List<float> yawCost = new List<float>();

                            List<float> sortedRollCost = new List<float>();
                            List<float> sortedPitchCost = new List<float>();
                            List<float> sortedYawCost = new List<float>();

                            List<MMDPoseDataVMD> diffList = new List<MMDPoseDataVMD>();

                            // Only selected keys with both neighbours are measured; diffList and
                            // every cost list get one entry per such key in list order, and the
                            // second pass depends on that order.
                            for (int i = 1; i < list.Count - 1; i++)
                            {
                                if(!m_keys[list[i].m_key].isFiltering) continue;

                                MMDPoseDataVMD tmp = new MMDPoseDataVMD(list[i]);
                                tmp.add(list[i - 1]);
                                tmp.add(list[i + 1]);
                                tmp.sub(list[i]);
                                tmp.sub(list[i]);
                                tmp.sub(list[i]);
                                xCost.Add(tmp.m_xTrance);
                                yCost.Add(tmp.m_yTrance);
                                zCost.Add(tmp.m_zTrance);

                                // Each angle is placed on the unit circle as (cos, sin) before the
                                // second difference, so a step across ±π counts as small; the 2D
                                // vector's length is that angle's cost.
                                Vector2 rollVector = new Vector2(),
                                        pitchVector = new Vector2(),
                                        yawVector = new Vector2();
                                rollVector.X = (float)System.Math.Cos(list[i - 1].m_roll);
                                rollVector.Y = (float)System.Math.Sin(list[i - 1].m_roll);
                                rollVector.X += (float)System.Math.Cos(list[i + 1].m_roll);
                                rollVector.Y += (float)System.Math.Sin(list[i + 1].m_roll);
                                rollVector.X -= (float) System.Math.Cos( list[i].m_roll ) * 2;
                                rollVector.Y -= (float) System.Math.Sin( list[i].m_roll ) * 2;
                                rollVectorList.Add(rollVector);
                                sortedRollCost.Add(rollVector.Length());
                                // rollCost keeps list order for the per-key comparison, while
                                // sortedRollCost is sorted below to pick a threshold; pitch and
                                // yaw follow the same pattern.
                                rollCost.Add(rollVector.Length());
                               
                                pitchVector.X = (float)System.Math.Cos(list[i - 1].m_pitch);
                                pitchVector.Y = (float)System.Math.Sin(list[i - 1].m_pitch);
                                pitchVector.X += (float)System.Math.Cos(list[i + 1].m_pitch);
                                pitchVector.Y += (float)System.Math.Sin(list[i + 1].m_pitch);
                                pitchVector.X -= (float) System.Math.Cos( list[i].m_pitch ) * 2;
                                pitchVector.Y -= (float) System.Math.Sin( list[i].m_pitch ) * 2;
                                pitchVectorList.Add(pitchVector);
                                pitchCost.Add(pitchVector.Length());
                                sortedPitchCost.Add(pitchVector.Length());

                                yawVector.X = (float)System.Math.Cos(list[i - 1].m_yaw);
                                yawVector.Y = (float)System.Math.Sin(list[i - 1].m_yaw);
                                yawVector.X += (float)System.Math.Cos(list[i + 1].m_yaw);
                                yawVector.Y += (float)System.Math.Sin(list[i + 1].m_yaw);
                                yawVector.X -= (float)System.Math.Cos(list[i].m_yaw) * 2;
                                yawVector.Y -= (float)System.Math.Sin(list[i].m_yaw) * 2;
                                yawVectorList.Add(yawVector);
                                yawCost.Add(yawVector.Length());
                                sortedYawCost.Add(yawVector.Length());

                                double xyzLength = System.Math.Sqrt(System.Math.Pow(tmp.m_xTrance, 2) + System.Math.Pow(tmp.m_yTrance, 2) + System.Math.Pow(tmp.m_zTrance, 2));
                                xyzCost.Add( xyzLength );
                                diffList.Add(tmp);
                            }

                            // A bone with no selected inner key has nothing to thin.
                            if (xyzCost.Count == 0)
                            {
                                // The original list object is placed in the new table, not copies
                                // of its keys.
                                newTable.Add(key, list);
                                continue;
                            }

                            // xCost, yCost and zCost can be sorted in place because the second
                            // pass reads per-key values from diffList; xyzCost only supplies the
                            // count.
                            xyzCost.Sort();
                            xCost.Sort();
                            yCost.Sort();
                            zCost.Sort();
                            sortedRollCost.Sort();
                            sortedPitchCost.Sort();
                            sortedYawCost.Sort();

                            // Fractions of the measured count pick the quantile index. Example: 10
                            // keys with dparams[0] = 0.8 give index 8, the ninth smallest; 0.05
                            // gives 0 and returns false, as does a fraction above 1, while exactly
                            // 1 is moved to the last index.
                            int xyzCostItr = (int)(xyzCost.Count * dparams[0]);
                            int rpyCostItr = (int)(xyzCost.Count * dparams[1]);
                            if (xyzCostItr > xyzCost.Count || xyzCostItr == 0) return false;
                            if (rpyCostItr > xyzCost.Count || rpyCostItr == 0) return false;
                            if (xyzCostItr == xyzCost.Count) xyzCostItr--;
                            if (rpyCostItr == xyzCost.Count) rpyCostItr--;

                            // Translation thresholds are quantiles of signed per-axis values; the
                            // angle thresholds are quantiles of non-negative lengths.
                            double xThreashold   = xCost[xyzCostItr];
                            double yThreashold   = yCost[xyzCostItr];
                            double zThreashold   = zCost[xyzCostItr];

                            float rollThreashold  = sortedRollCost[rpyCostItr];
                            float pitchThreashold = sortedPitchCost[rpyCostItr];
                            float yawThreashold   = sortedYawCost[rpyCostItr];

                            newList.Add(new MMDPoseDataVMD(list[0]));

                            int diffCounter = 0;
                            for (int i = 1; i < list.Count - 1; i++)
                            {
                                if (!m_keys[list[i].m_key].isFiltering)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                    continue;
                                }

                                // The first measured key is always kept; diffCounter steps only on
                                // selected inner keys, matching the first loop, so index
                                // diffCounter − 1 is the previous measured key.
                                if (diffCounter == 0 || diffList[diffCounter].m_xTrance - diffList[diffCounter - 1].m_xTrance > xThreashold ||
                                    diffList[diffCounter].m_yTrance - diffList[diffCounter - 1].m_yTrance > yThreashold ||
                                    diffList[diffCounter].m_zTrance - diffList[diffCounter - 1].m_zTrance > zThreashold ||
                                    rollCost[diffCounter]  - rollCost[diffCounter - 1]  > rollThreashold ||
                                    pitchCost[diffCounter] - pitchCost[diffCounter - 1] > pitchThreashold ||
                                    yawCost[diffCounter]   - yawCost[diffCounter - 1]   > yawThreashold)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                                
                                diffCounter++;
                            }
                            // A measured inner key exists here, so the list has at least three
                            // keys and the first and last are distinct.
                            newList.Add(new MMDPoseDataVMD(list[list.Count - 1]));
                            newTable.Add(key, newList);
                        }
                        break;
                }
                
            }

            // Bones that got no entry in newTable are absent from the table from here on.
            m_partTable = newTable;

            return true;
        }

        /// <summary>
        /// Smooths the selected keys of each bone over a window of filterSize neighbouring keys in
        /// the list, not frames, so gaps between keyframes are ignored. Lists shorter than the
        /// window, and the first and last filterSize/2 keys, are copied unchanged. Unselected keys
        /// are copied too but still feed their neighbours' windows.
        /// </summary>
        public bool filtering(FilterMethod method, int filterSize)
        {
            Hashtable newTable = new Hashtable();

            foreach (string key in m_partTable.Keys)
            {
                List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[key];
                list.Sort(new Comparison<MMDPoseDataVMD>(MMDPoseDataVMD.compare));

                switch (method)
                {
                    case FilterMethod.MEAN:    
                        {
                            // filterSize is the parameter itself, so once raised for the first
                            // bone it stays odd for the rest. Example: 4 becomes 5, a half-width
                            // of 2.
                            if (filterSize % 2 == 0) { filterSize++; }
                            MMDPoseDataVMD sum = new MMDPoseDataVMD();
                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();

                            // sum starts at zero and holds the window total, updated by one add
                            // and one sub per step.
                            sum.set(0, 0, 0, 0, 0, 0);

                            if (list.Count < filterSize)
                            {
                                for (int i = 0; i < list.Count; i++)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                                newTable.Add(key, newList);
                                continue;
                            }

                            // Preloads the first filterSize − 1 keys, and the loop below adds the
                            // last one; keys before the half-width are output unchanged because
                            // their window would run past the start.
                            for (int i = 0; i < filterSize - 1; i++)
                            {
                                sum.add(list[i]);
                                if (i < filterSize / 2)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                            }
                            // On entry sum covers keys i − h to i + h − 1; adding key i + h
                            // completes the window centred on i, and subtracting key i − h after
                            // use slides it. Example with filterSize 5 at i = 2: sum holds keys 0
                            // to 4.
                            for (int i = filterSize / 2; i < (list.Count - filterSize / 2); i++)
                            {
                                sum.add(list[i + filterSize / 2]);
                                // newList has exactly i entries before this Add, so newList[i]
                                // below is the copy just added.
                                newList.Add(new MMDPoseDataVMD(list[i]));

                                if (m_keys[list[i].m_key].isFiltering)
                                {
                                    // Each component, the three angles included, is averaged on
                                    // its own.
                                    newList[i].set(sum.m_xTrance / filterSize, sum.m_yTrance / filterSize, sum.m_zTrance / filterSize, sum.m_roll / filterSize, sum.m_pitch / filterSize, sum.m_yaw / filterSize);
                                }

                                sum.sub(list[i - filterSize / 2]);

                            }
                            // The last filterSize/2 keys lack a full window on the right and are
                            // copied as they are.
                            for (int i = list.Count - (filterSize / 2); i < list.Count; i++)
                            {
                                newList.Add(new MMDPoseDataVMD(list[i]));
                            }
                            newTable.Add(key, newList);
                        }
                        break;
                    case FilterMethod.MEDIAN:
                        {
                            if (filterSize % 2 == 0) { filterSize++; }
                            // Six queues hold the current window's values per component, oldest
                            // first, and slide the same way as sum in MEAN.
                            Queue<float> x = new Queue<float>();
                            Queue<float> y = new Queue<float>();
                            Queue<float> z = new Queue<float>();
                            Queue<float> roll = new Queue<float>();
                            Queue<float> pitch = new Queue<float>();
                            Queue<float> yaw = new Queue<float>();
                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();

                            if (list.Count < filterSize)
                            {
                                for (int i = 0; i < list.Count; i++)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                                newTable.Add(key, newList);
                                continue;
                            }
                            
                            for (int i = 0; i < filterSize - 1; i++)
                            {
                                x.Enqueue(list[i].m_xTrance);
                                y.Enqueue(list[i].m_yTrance);
                                z.Enqueue(list[i].m_zTrance);
                                roll.Enqueue(list[i].m_roll);
                                pitch.Enqueue(list[i].m_pitch);
                                yaw.Enqueue(list[i].m_yaw);
                                if (i < filterSize / 2)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                            }
                            for (int i = filterSize / 2; i < (list.Count - filterSize / 2); i++)
                            {
                                x.Enqueue(list[i + filterSize / 2].m_xTrance);
                                y.Enqueue(list[i + filterSize / 2].m_yTrance);
                                z.Enqueue(list[i + filterSize / 2].m_zTrance);
                                roll.Enqueue(list[i + filterSize / 2].m_roll);
                                pitch.Enqueue(list[i + filterSize / 2].m_pitch);
                                yaw.Enqueue(list[i + filterSize / 2].m_yaw);
                                newList.Add(new MMDPoseDataVMD(list[i]));
                                // The window is copied out and sorted each step; element
                                // filterSize/2 is the median, chosen per component, so one output
                                // key may combine values from different source keys.
                                List<float> xlist = new List<float>();
                                List<float> ylist = new List<float>();
                                List<float> zlist = new List<float>();
                                List<float> roList = new List<float>();
                                List<float> piList = new List<float>();
                                List<float> yaList = new List<float>();

                                foreach (float tmp in x)
                                {
                                    xlist.Add(tmp);
                                }
                                foreach (float tmp in y)
                                {
                                    ylist.Add(tmp);
                                }
                                foreach (float tmp in z)
                                {
                                    zlist.Add(tmp);
                                }
                                foreach (float tmp in roll)
                                {
                                    roList.Add(tmp);
                                }
                                foreach (float tmp in pitch)
                                {
                                    piList.Add(tmp);
                                }
                                foreach (float tmp in yaw)
                                {
                                    yaList.Add(tmp);
                                }

                                xlist.Sort();
                                ylist.Sort();
                                zlist.Sort();
                                roList.Sort();
                                piList.Sort();
                                yaList.Sort();
                                if (m_keys[list[i].m_key].isFiltering)
                                {
                                    newList[i].m_xTrance = xlist[(filterSize / 2)];
                                    newList[i].m_yTrance = ylist[(filterSize / 2)];
                                    newList[i].m_zTrance = zlist[(filterSize / 2)];
                                    newList[i].m_roll = roList[(filterSize / 2)];
                                    newList[i].m_pitch = piList[(filterSize / 2)];
                                    newList[i].m_yaw = yaList[(filterSize / 2)];
                                }
                                // Dropping the oldest value leaves filterSize − 1 entries for the
                                // next step to complete.
                                x.Dequeue();
                                y.Dequeue();
                                z.Dequeue();
                                roll.Dequeue();
                                pitch.Dequeue();
                                yaw.Dequeue();

                            }

                            for (int i = list.Count - (filterSize / 2); i < list.Count; i++)
                            {
                                newList.Add(new MMDPoseDataVMD(list[i]));
                            }
                            newTable.Add(key, newList);
                        }
                        break;
                    case FilterMethod.WEIGHT_MEAN:
                        {
                            if (filterSize % 2 == 0) { filterSize++; }
                            float[] weight = new float[filterSize];
                            // Builds triangular weights from the centre outward; at i = 0 both
                            // writes hit the centre. Example with filterSize 5: raw weights 1, 2,
                            // 3, 2, 1 sum to 9, giving 1/9, 2/9, 3/9, 2/9, 1/9.
                            for (int i = 0; i < weight.Length / 2 + 1; i++)
                            {
                                weight[weight.Length / 2 + i] = weight.Length / 2 - i + 1;
                                weight[weight.Length / 2 - i] = weight.Length / 2 - i + 1;
                            }
                            float normalize = 0;
                            for (int i = 0; i < weight.Length; i++)
                            {
                                normalize += weight[i];
                            }
                            for (int i = 0; i < weight.Length; i++)
                            {
                                weight[i] = weight[i] / normalize;
                            }

                            // q holds the window in list order, so weight[j] lines up with key i −
                            // h + j while iterating it.
                            Queue<MMDPoseDataVMD> q = new Queue<MMDPoseDataVMD>();
                            List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();

                            if (list.Count < filterSize)
                            {
                                for (int i = 0; i < list.Count; i++)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                                newTable.Add(key, newList);
                                continue;
                            }

                            for (int i = 0; i < filterSize - 1; i++)
                            {
                                q.Enqueue(new MMDPoseDataVMD(list[i]));
                                if (i < filterSize / 2)
                                {
                                    newList.Add(new MMDPoseDataVMD(list[i]));
                                }
                            }
                            for (int i = filterSize / 2; i < (list.Count - filterSize / 2); i++)
                            {
                                q.Enqueue(list[i + filterSize / 2]);
                                newList.Add(new MMDPoseDataVMD(list[i]));

                                if (m_keys[list[i].m_key].isFiltering)
                                {
                                    // The output is zeroed, then rebuilt as the weighted sum of
                                    // the full window.
                                    newList[i].set(0, 0, 0, 0, 0, 0);

                                    int j = 0;
                                    foreach (MMDPoseDataVMD data in q)
                                    {
                                        newList[i].m_xTrance += weight[j] * data.m_xTrance;
                                        newList[i].m_yTrance += weight[j] * data.m_yTrance;
                                        newList[i].m_zTrance += weight[j] * data.m_zTrance;
                                        newList[i].m_roll += weight[j] * data.m_roll;
                                        newList[i].m_pitch += weight[j] * data.m_pitch;
                                        newList[i].m_yaw += weight[j] * data.m_yaw;
                                        j++;
                                    }
                                }

                                // Removing the oldest entry slides the window for the next key.
                                q.Dequeue();
                            }
                            for (int i = list.Count - (filterSize / 2); i < list.Count; i++)
                            {
                                newList.Add(new MMDPoseDataVMD(list[i]));
                            }
                            newTable.Add(key, newList);
                        }
                        break;
                }
            }


            m_partTable = newTable;

            return true;
        }


        /// <summary>
        /// Moves each key to the frame m_keys[frame].convertedNum that setSpeed computed. When
        /// several keys of one bone land on the same new frame, only the first in sorted order is
        /// kept. Example: with frames 4 and 5 both mapped to 3, the pose from frame 4 remains at
        /// frame 3. Without setSpeed, convertedNum is the identity set by the scope setters.
        /// </summary>
        public bool changeSpeed()
        {
            Hashtable newTable = new Hashtable();

            foreach (string key in m_partTable.Keys)
            {
                List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[key];
                list.Sort(new Comparison<MMDPoseDataVMD>(MMDPoseDataVMD.compare));

                List<MMDPoseDataVMD> newList = new List<MMDPoseDataVMD>();
                // New frame numbers already used in this bone; each key scans all earlier ones.
                List<uint> keyList = new List<uint>();

                for (int i = 0; i < list.Count; i++)
                {
                    uint num = m_keys[list[i].m_key].convertedNum;
                    bool hadKey = false;
                    for (int j = 0; j < keyList.Count; j++)
                    {
                        if (keyList[j] == num)
                        {
                            hadKey = true;
                            break;
                        }
                    }
                    if (!hadKey)
                    {
                        MMDPoseDataVMD tmp = new MMDPoseDataVMD();
                        // The copy keeps the pose and only its frame number is replaced.
                        tmp.copy( list[i] );
                        tmp.m_key = num;
                        keyList.Add( tmp.m_key );
                        newList.Add(tmp);
                    }
                }
                newTable.Add(key, newList);
            }

            m_partTable = newTable;

            return true;
        }


        /// <summary>
        /// Empties the keyframe table and the trailing bytes, leaving the header, actor name and
        /// m_keys as they are.
        /// </summary>
        public void clear()
        {
            m_partTable.Clear();
            m_endByteList.Clear();
        }


        /// <summary>
        /// Writes header, record count, all keys and the trailing bytes to fname, replacing any
        /// existing file; returns false if writing throws.
        /// </summary>
        public bool toFile(string fname)
        {
            // Recounted because sliming and changeSpeed change list sizes.
            m_motionNum = 0;

            foreach (string key in m_partTable.Keys)
            {
                List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[key];
                m_motionNum += (uint)list.Count;
            }

            BinaryWriter writer = new BinaryWriter( new FileStream( fname,FileMode.Create ) );
            try
            {
                writer.Write(m_header);
                writer.Write(m_headerPad);
                writer.Write(m_actorName);
                writer.Write(m_motionNum);

                // Bones come out in Hashtable enumeration order and keys in list order, so record
                // order can differ from the input file.
                foreach (string key in m_partTable.Keys)
                {
                    List<MMDPoseDataVMD> list = (List<MMDPoseDataVMD>)m_partTable[key];
                    
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Rebuilds the quaternion from the edited angles, the inverse of the
                        // extraction in loadByFile.
                        Quaternion q = Quaternion.RotationYawPitchRoll(list[i].m_yaw, list[i].m_pitch, list[i].m_roll);
                        // The raw name bytes from load are written, not the decoded key of the
                        // table.
                        writer.Write( list[i].m_name );
                        writer.Write( list[i].m_key );
                        writer.Write( list[i].m_xTrance );
                        writer.Write( list[i].m_yTrance );
                        writer.Write( list[i].m_zTrance );
                        writer.Write( q.X );
                        writer.Write( q.Y );
                        writer.Write( q.Z );
                        writer.Write( q.W );
                        writer.Write( list[i].m_pad );
                    }
                }
                // Bytes that followed the records in the source file are appended unchanged.
                for (int i = 0; i < m_endByteList.Count; i++)
                {
                    writer.Write(m_endByteList[i]);
                }
                writer.Close();
                return true;
            }
            catch
            {
                writer.Close();
                return false;
            }
        }
    }
}
