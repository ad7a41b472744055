/*
 * Tests FilterVMD against VMD files written byte by byte to temporary paths. Each file has a
 * 30-byte header, an actor name of 20 or 10 bytes and a key count, then bone keys made of a
 * 15-byte Shift-JIS name, frame, position, quaternion and 64 opaque bytes. Load writes the keys
 * and asserts that loadByFile succeeds. Save calls toFile and reads the file back with ReadVmd,
 * which sorts keys so the assertions do not depend on the order toFile writes them in. Most tests
 * then compare one bone's frames or X after setting a scope and calling filtering, sliming or
 * changeSpeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Method = MMDMotionFilter.FilterVMD.FilterMethod;

namespace MMDMotionFilter.Tests
{
    public class FilterVMDTests
    {
        static readonly Encoding SJIS = Encoding.GetEncoding("shift_jis");
        const string Header0002 = "Vocaloid Motion Data 0002";

        /// <summary>
        /// Plain data for one key as the tests write and read it; Rotation defaults to the identity
        /// quaternion and Pad to 64 zero bytes.
        /// </summary>
        class Key
        {
            public string Name;
            public uint Frame;
            public float X, Y, Z;
            public float[] Rotation = { 0, 0, 0, 1 };
            public byte[] Pad = new byte[64];
        }

        // Keys of one bone at frames 0, 1, 2, ... with the given X positions.
        static List<Key> Bone(string name, params float[] xs)
        {
            return xs.Select((x, i) => new Key { Name = name, Frame = (uint)i, X = x }).ToList();
        }

        // Keys of one bone at the given frames.
        static List<Key> Sparse(string name, params uint[] frames)
        {
            return frames.Select(f => new Key { Name = name, Frame = f }).ToList();
        }

        static byte[] Fixed(string text, int length)
        {
            byte[] bytes = new byte[length];
            byte[] textBytes = SJIS.GetBytes(text);
            // Bytes past the text stay zero, which is where ReadVmd cuts a name; a text longer
            // than length makes Array.Copy throw.
            Array.Copy(textBytes, bytes, textBytes.Length);
            return bytes;
        }

        static string WriteVmd(string header, int actorLength, List<Key> keys, byte[] tail)
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The actor length must match the one later given to ReadVmd, or the key count is
                // read from the wrong place.
                w.Write(Fixed(header, 30));
                w.Write(Fixed("actor", actorLength));
                w.Write((uint)keys.Count);
                foreach (Key k in keys)
                {
                    w.Write(Fixed(k.Name, 15));
                    w.Write(k.Frame);
                    w.Write(k.X); w.Write(k.Y); w.Write(k.Z);
                    foreach (float r in k.Rotation) w.Write(r);
                    w.Write(k.Pad);
                }
                // Whatever follows the keys, such as other sections, is written as given and may
                // be empty.
                w.Write(tail);
            }
            return path;
        }

        // Reads a VMD back: header and actor name bytes, keys sorted by name and frame, the bytes after them.
        static List<Key> ReadVmd(string path, int actorLength, out byte[] headAndActor, out byte[] tail)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                headAndActor = r.ReadBytes(30 + actorLength);
                uint count = r.ReadUInt32();
                List<Key> keys = new List<Key>();
                for (int i = 0; i < count; i++)
                {
                    Key k = new Key { Name = SJIS.GetString(r.ReadBytes(15)).Split('\0')[0], Frame = r.ReadUInt32() };
                    k.X = r.ReadSingle(); k.Y = r.ReadSingle(); k.Z = r.ReadSingle();
                    k.Rotation = new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle() };
                    k.Pad = r.ReadBytes(64);
                    keys.Add(k);
                }
                // The remaining bytes are returned raw so a test can compare them byte for byte.
                tail = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
                return keys.OrderBy(k => k.Name, StringComparer.Ordinal).ThenBy(k => k.Frame).ToList();
            }
        }

        static FilterVMD Load(List<Key> keys)
        {
            FilterVMD filter = new FilterVMD();
            // Every file loaded here uses the 0002 header with a 20-byte actor name and nothing
            // after the keys, matching what Save reads back.
            Assert.True(filter.loadByFile(WriteVmd(Header0002, 20, keys, new byte[0])));
            return filter;
        }

        static List<Key> Save(FilterVMD filter)
        {
            string path = Path.GetTempFileName();
            Assert.True(filter.toFile(path));
            byte[] headAndActor, tail;
            return ReadVmd(path, 20, out headAndActor, out tail);
        }

        static uint[] Frames(List<Key> keys, string name)
        {
            return keys.Where(k => k.Name == name).Select(k => k.Frame).ToArray();
        }

        static float[] Xs(List<Key> keys, string name)
        {
            return keys.Where(k => k.Name == name).Select(k => k.X).ToArray();
        }

        [Theory]
        [InlineData(Header0002, 20)]
        [InlineData("Vocaloid Motion Data file", 10)]
        public void LoadByFileAndToFile_GiveBackEveryKeyAndTheBytesAfterThem(string header, int actorLength)
        {
            // Two bones, non-zero positions, unit quaternions such as 0.1, 0.2, 0.3, 0.9273618 and
            // a patterned Pad cover each field of a key.
            List<Key> keys = new List<Key>
            {
                new Key { Name = "センター", Frame = 0, X = 1, Y = 2, Z = 3, Rotation = new[] { 0.1f, 0.2f, 0.3f, 0.9273618f } },
                new Key { Name = "センター", Frame = 5, X = -4, Y = 0.5f, Z = 6, Rotation = new[] { 0f, 0.7071068f, 0f, 0.7071068f } },
                new Key { Name = "左足", Frame = 2, Rotation = new[] { 0.2f, -0.4f, 0.1f, 0.8888194f }, Pad = Enumerable.Range(0, 64).Select(i => (byte)(i * 7)).ToArray() },
            };
            // A morph section (count, Shift-JIS name, frame, weight), then empty camera and light sections.
            byte[] tail = BitConverter.GetBytes(1).Concat(Fixed("まばたき", 15)).Concat(BitConverter.GetBytes(200))
                .Concat(BitConverter.GetBytes(0.5f)).Concat(new byte[8]).ToArray();
            string input = WriteVmd(header, actorLength, keys, tail);
            FilterVMD filter = new FilterVMD();
            Assert.True(filter.loadByFile(input));
            string output = Path.GetTempFileName();
            Assert.True(filter.toFile(output));

            byte[] inHead, inTail, outHead, outTail;
            List<Key> expected = ReadVmd(input, actorLength, out inHead, out inTail);
            List<Key> actual = ReadVmd(output, actorLength, out outHead, out outTail);
            // Equal header and tail bytes show that the actor name and the sections after the keys
            // survive the round trip unchanged.
            Assert.Equal(inHead, outHead);
            Assert.Equal(inTail, outTail);
            Assert.Equal(expected.Count, actual.Count);
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].Name, actual[i].Name);
                Assert.Equal(expected[i].Frame, actual[i].Frame);
                Assert.Equal(new[] { expected[i].X, expected[i].Y, expected[i].Z }, new[] { actual[i].X, actual[i].Y, actual[i].Z });
                Assert.Equal(expected[i].Pad, actual[i].Pad);
                // q and -q are the same rotation.
                float sign = Math.Sign(expected[i].Rotation[3]) == Math.Sign(actual[i].Rotation[3]) ? 1 : -1;
                for (int j = 0; j < 4; j++)
                    Assert.Equal(expected[i].Rotation[j], sign * actual[i].Rotation[j], 5);
            }
        }

        [Fact]
        public void SetKeyScope_SelectsListedFramesAndAllFrames()
        {
            float[] xs = Enumerable.Range(0, 25).Select(i => (float)i).ToArray();
            // SLIM_SIMPLE with a long interval drops every selected key but the first. The scope
            // names frames, not places in a bone's list of keys.
            FilterVMD filter = Load(Bone("センター", xs).Concat(Sparse("頭", 0, 10, 20, 30)).ToList());
            // センター has keys at every frame from 0 to 24 and 頭 only at 0, 10, 20 and 30. The scope
            // therefore selects frames 3 and 10 to 20 of the first bone but only 10 and 20 of the
            // second; all of these are removed and the rest stay.
            Assert.True(filter.setKeyScope("3,10-20"));
            filter.sliming(Method.SLIM_SIMPLE, new double[] { 100 });
            List<Key> saved = Save(filter);
            Assert.Equal(new uint[] { 0, 1, 2, 4, 5, 6, 7, 8, 9, 21, 22, 23, 24 }, Frames(saved, "センター"));
            Assert.Equal(new uint[] { 0, 30 }, Frames(saved, "頭"));

            filter = Load(Bone("センター", xs));
            // With every frame selected, only frame 0 survives the interval of 100.
            Assert.True(filter.setKeyScopeAllTrue());
            filter.sliming(Method.SLIM_SIMPLE, new double[] { 100 });
            Assert.Equal(new uint[] { 0 }, Frames(Save(filter), "センター"));
        }

        [Fact]
        public void SetKeyScope_RejectsAWordAndTakesSingleAndReversedRanges()
        {
            FilterVMD filter = Load(Bone("センター", 0, 1, 2, 3, 4, 5, 6, 7));
            // A non-number in the list makes setKeyScope return false.
            Assert.False(filter.setKeyScope("3,a"));
            // 5-5 selects frame 5 alone and 20-10 is accepted; frame 5 is the only selected frame
            // this bone has, so it is the one removed.
            Assert.True(filter.setKeyScope("5-5,20-10"));
            filter.sliming(Method.SLIM_SIMPLE, new double[] { 100 });
            Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 6, 7 }, Frames(Save(filter), "センター"));
        }

        [Theory]
        [InlineData((int)Method.MEAN, new float[] { 0, 5f / 3, 5, 14f / 3, 0, 0, 0 })]
        [InlineData((int)Method.WEIGHT_MEAN, new float[] { 0, 1.5f, 4.75f, 6, 0, 0, 0 })]
        [InlineData((int)Method.MEDIAN, new float[] { 0, 1, 4, 4, 0, 0, 0 })]
        public void Filtering_SmoothsSelectedKeysOverTheWindow(int method, float[] expected)
        {
            // With window 3 and scope 1-3, frame 2 sees the input values 1, 4 and 10: the mean is
            // 5, weights 1, 2, 1 give (1+8+10)/4 = 4.75 and the median is 4. Frame 3 uses the
            // input 4, not the smoothed 5, so its mean is 14/3.
            List<Key> keys = Bone("センター", 0, 1, 4, 10, 0, 0, 0);
            keys.AddRange(Bone("左足", 0, 9));
            FilterVMD filter = Load(keys);
            Assert.True(filter.setKeyScope("1-3"));
            // An even window of 2 grows to 3.
            Assert.True(filter.filtering((Method)method, 2));
            List<Key> saved = Save(filter);
            float[] actual = Xs(saved, "センター");
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 4);
            // A bone with fewer keys than the window is left as it was.
            Assert.Equal(new float[] { 0, 9 }, Xs(saved, "左足"));
        }

        [Theory]
        [InlineData((int)Method.SLIM_SIMPLE, new double[] { 2 }, new uint[] { 0, 2, 4, 6 })]
        [InlineData((int)Method.SLIM_EXTREMUM, new double[] { 1, 0.1 }, new uint[] { 0, 2, 3, 4, 6 })]
        [InlineData((int)Method.SLIM_EXTREMUM_AUTO, new double[] { 0.5, 0.5 }, new uint[] { 0, 1, 2, 4, 6 })]
        public void Sliming_KeepsTheKeysOfEachRule(int method, double[] dparams, uint[] expected)
        {
            // X is flat at 0 except for a peak of 5 at frame 3. Interval 2 keeps every second
            // frame, the thresholds keep the peak and both its neighbours, and the rates keep
            // frame 1 instead of frame 3.
            FilterVMD filter = Load(Bone("センター", 0, 0, 0, 5, 0, 0, 0));
            filter.setKeyScopeAllTrue();
            Assert.True(filter.sliming((Method)method, dparams));
            Assert.Equal(expected, Frames(Save(filter), "センター"));
        }

        [Theory]
        [InlineData((int)Method.SLIM_EXTREMUM, new double[] { 0.1, 0.1 }, new uint[] { 0, 2, 3, 4, 6 })]
        [InlineData((int)Method.SLIM_EXTREMUM_AUTO, new double[] { 0.5, 0.5 }, new uint[] { 0, 1, 2, 4, 6 })]
        public void SlimExtremum_KeepsTheOnlyKeyOfABoneOnceAndThinsTheOthers(int method, double[] dparams, uint[] expected)
        {
            List<Key> keys = Bone("センター", 0, 0, 0, 5, 0, 0, 0);
            // 頭 has one key, at frame 0, which must come out exactly once; for センター a position
            // threshold of 0.1 gives the same frames as 1 did above.
            keys.AddRange(Bone("頭", 0));
            FilterVMD filter = Load(keys);
            filter.setKeyScopeAllTrue();
            Assert.True(filter.sliming((Method)method, dparams));
            List<Key> saved = Save(filter);
            Assert.Equal(new uint[] { 0 }, Frames(saved, "頭"));
            Assert.Equal(expected, Frames(saved, "センター"));
        }

        [Fact]
        public void Sliming_RefusesTooFewParametersAndAFractionGivingIndexZero()
        {
            FilterVMD filter = Load(Bone("センター", 0, 0, 0, 5, 0, 0, 0));
            filter.setKeyScopeAllTrue();
            // An empty array for SLIM_SIMPLE, one value where two are needed, and a rate of 0.1
            // all return false.
            Assert.False(filter.sliming(Method.SLIM_SIMPLE, new double[0]));
            Assert.False(filter.sliming(Method.SLIM_EXTREMUM, new double[] { 1 }));
            Assert.False(filter.sliming(Method.SLIM_EXTREMUM_AUTO, new double[] { 1 }));
            Assert.False(filter.sliming(Method.SLIM_EXTREMUM_AUTO, new double[] { 0.1, 0.5 }));
            // All seven frames remain, so none of the refused calls removed a key.
            Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 5, 6 }, Frames(Save(filter), "センター"));
        }

        [Fact]
        public void SetSpeedAndChangeSpeed_RetimeTheSelectedRun()
        {
            List<Key> keys = Bone("センター", Enumerable.Range(0, 25).Select(i => (float)i).ToArray());
            FilterVMD filter = Load(keys.Concat(Sparse("頭", 0, 5, 16, 24)).ToList());
            Assert.True(filter.setKeyScope("10-20"));
            Assert.True(filter.setSpeed(2));
            Assert.True(filter.changeSpeed());
            // Frames 10 to 20 run twice as fast from frame 10 (frame 16 lands on 13); the rest keep
            // one frame per frame. X holds each key's old frame.
            List<Key> saved = Save(filter);
            Assert.Equal(Enumerable.Range(0, 20).Select(i => (uint)i), Frames(saved, "センター"));
            // Frames 10 to 20 shrink to 10 to 15, holding old frames 10, 12 and so on up to 20.
            // The odd frames in that run are gone, and old frames 21 to 24 move back by 5 to 16 to
            // 19, leaving 20 keys.
            Assert.Equal(new float[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 12, 14, 16, 18, 20, 21, 22, 23, 24 }, Xs(saved, "センター"));
            // A bone with keys at some frames only keeps them where those frames go.
            Assert.Equal(new uint[] { 0, 5, 13, 19 }, Frames(saved, "頭"));

            // A run that starts at frame 1 starts after frame 0's key, which stays.
            filter = Load(Bone("センター", 0, 1, 2, 3, 4, 5, 6, 7, 8, 9));
            Assert.True(filter.setKeyScope("1-4"));
            Assert.True(filter.setSpeed(2));
            Assert.True(filter.changeSpeed());
            // The run keeps old frames 1 and 3, followed by 5 to 9, so old frames 2 and 4 are
            // dropped.
            Assert.Equal(new float[] { 0, 1, 3, 5, 6, 7, 8, 9 }, Xs(Save(filter), "センター"));
        }

        [Fact]
        public void LoadByFile_RefusesAnUnknownHeader()
        {
            FilterVMD filter = new FilterVMD();
            // This header makes loadByFile return false even though the rest of the file is well
            // formed.
            Assert.False(filter.loadByFile(WriteVmd("Unknown Motion Data 0001", 20, Bone("センター", 0), new byte[0])));
        }
    }
}
