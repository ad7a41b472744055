/*
 * Round-trips a small Shift-JIS pose list through Filter in memory. It checks that the first three
 * lines and the last line come back unchanged, and that the pose lines are grouped by part with
 * each part keeping its input order.
 */
using System.IO;
using System.Text;
using Xunit;

namespace MMDMotionFilter.Tests
{
    public class FilterTests
    {
        [Fact]
        public void LoadByFileAndToFile_WriteThePosesGroupedByPart()
        {
            Encoding sjis = Encoding.GetEncoding("shift_jis");
            string input = "ヘッダ\r\n2行目\r\n4\r\n頭,0,0,0,0,0,0,0,1\r\n右腕,0,1,2,3,4,5,6,2\r\n頭,5,1,0,0,0,0,0,3\r\n右腕,5,1,1,1,1,1,1,4\r\n終わり\r\n";
            Filter filter = new Filter();
            Assert.True(filter.loadByFile(new StreamReader(new MemoryStream(sjis.GetBytes(input)), sjis)));
            MemoryStream output = new MemoryStream();
            Assert.True(filter.toFile(new StreamWriter(output, sjis)));

            // Removing carriage returns lets the split work whatever line ending toFile writes.
            string[] lines = sjis.GetString(output.ToArray()).Replace("\r", "").Split('\n');
            Assert.Equal(new[] { "ヘッダ", "2行目", "4" }, new[] { lines[0], lines[1], lines[2] });
            string[] head = { "頭,0,0,0,0,0,0,0,1", "頭,5,1,0,0,0,0,0,3" };
            string[] arm = { "右腕,0,1,2,3,4,5,6,2", "右腕,5,1,1,1,1,1,1,4" };
            string[] poses = { lines[3], lines[4], lines[5], lines[6] };
            // Either part may come first, so both group orders pass; the poses are joined into the
            // failure message.
            Assert.True(poses[0] == head[0] ? poses[1] == head[1] && poses[2] == arm[0] && poses[3] == arm[1]
                : poses[0] == arm[0] && poses[1] == arm[1] && poses[2] == head[0] && poses[3] == head[1], string.Join("|", poses));
            Assert.Equal("終わり", lines[7]);
        }
    }
}
