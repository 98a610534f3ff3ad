/*
 * Tests detection against generated frames, each test working in its own temporary folder of small
 * black JPEGs with drawn shapes. One test runs Detector with this class as its observer,
 * collecting reported filenames and waiting on an event set at completion; the others call the
 * native DetectDifference directly and check its return code and result file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace ShootingStarDetector.Tests
{
    public class DetectorTests : IDetectorObserver, IDisposable
    {
        /// <summary>
        /// The tests expect 1 when a trail is found, 0 when none is, -2 for an unreadable frame and
        /// -3 when the result file can't be written.
        /// </summary>
        [DllImport("DetectorDLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 DetectDifference(string file1, string file2, string mask_file, string result_file, ref DetectOptions opt);

        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own random folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> detected = new List<string>();
        private readonly ManualResetEvent complete = new ManualResetEvent(false);

        public DetectorTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        void IDetectorObserver.UpdateProgress(int totalFileCount, int checkedFileCount) { }
        void IDetectorObserver.UpdateParams(double aspectRatio, double areaThreshold, double binaryThreshold) { }
        /// <summary>
        /// Locked so callbacks on another thread can't race on the list.
        /// </summary>
        void IDetectorObserver.UpdateDetected(string filename) { lock (detected) detected.Add(filename); }
        void IDetectorObserver.UpdateComplete() { complete.Set(); }

        /// <summary>
        /// 黒いフレームに draw で描いて JPEG で保存し、更新日時を設定する。
        /// </summary>
        private string MakeFrame(string name, Action<Graphics> draw, int minute = 0)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap bitmap = new Bitmap(160, 120))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Black);
                if (draw != null)
                {
                    draw(g);
                }
                bitmap.Save(path, ImageFormat.Jpeg);
            }
            // Only the minute varies, so frames order by modification time in minute order
            // whatever their names.
            File.SetLastWriteTime(path, new DateTime(2026, 8, 1, 22, minute, 0));
            return path;
        }

        private static void Trail(Graphics g, Color color)
        {
            // A thin diagonal from (20,20) to (120,90): long and narrow, unlike the round blob
            // used elsewhere.
            g.DrawLine(new Pen(color, 2), 20, 20, 120, 90);
        }

        private static DetectOptions Options(double binary, double area, double aspect)
        {
            // Every field is assigned before return, as C# requires for a struct local that was
            // never constructed.
            DetectOptions opt;
            opt.binary_th = binary;
            opt.S_th = area;
            opt.aspect_th = aspect;
            return opt;
        }

        /// <summary>
        /// 検出: フレームは更新日時順に前のフレームと比べられ、軌跡が現れたフレームだけが報告され、結果画像が書かれる。
        /// サブフォルダの同じ名前のフレームの結果画像は別のファイルになる。
        /// </summary>
        [Fact]
        public void ReportsTheFrameWhereATrailAppears()
        {
            // Names run against time: by modification time the order is 3.jpg, 1.jpg, 2.jpg,
            // sub/1.jpg, so 1.jpg gains a trail over 3.jpg, 2.jpg loses it, and sub/1.jpg gains it
            // again.
            MakeFrame("3.jpg", null, 0);
            string hit = MakeFrame("1.jpg", g => Trail(g, Color.White), 1);
            MakeFrame("2.jpg", null, 2);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            string subHit = MakeFrame(Path.Combine("sub", "1.jpg"), g => Trail(g, Color.White), 3);
            string results = Path.Combine(dir, "results");
            Directory.CreateDirectory(results);

            Detector detector = new Detector();
            detector.AppendObserver(this);
            detector.SrcPath = dir;
            detector.DstPath = results;
            detector.ResultFilePrefix = "star_";
            detector.Recursive = true;
            detector.Sensitivity = 1;
            detector.DetectStart();

            // Results are read only after UpdateComplete; waiting past 30 seconds fails the test.
            Assert.True(complete.WaitOne(30000));
            // Ordinal sort removes dependence on callback order; '1' sorts before 's', so the
            // top-level hit comes first.
            detected.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { hit, subHit }, detected);
            // Expected names join the prefix and the relative path with '_' for the separator, so
            // the two 1.jpg hits get separate files.
            Assert.Equal(new[] { Path.Combine(results, "star_1.png"), Path.Combine(results, "star_sub_1.png") },
                Directory.GetFiles(results).OrderBy(f => f, StringComparer.Ordinal));
        }

        /// <summary>
        /// 流れ星とみなさないもの: マスクの黒い部分、丸い領域、閾値より暗い軌跡、暗くなった軌跡。
        /// </summary>
        [Fact]
        public void FindsOnlyThinBrighterRegionsOutsideTheMask()
        {
            string dark = MakeFrame("dark.jpg", null);
            string trail = MakeFrame("trail.jpg", g => Trail(g, Color.White));
            string blob = MakeFrame("blob.jpg", g => g.FillEllipse(Brushes.White, 40, 30, 40, 40));
            string faint = MakeFrame("faint.jpg", g => Trail(g, Color.FromArgb(60, 60, 60)));
            string mask = MakeFrame("mask.jpg", g => g.FillRectangle(Brushes.White, 0, 0, 160, 10));
            string result = Path.Combine(dir, "result.png");
            DetectOptions level1 = Options(0.3, 0.0001, 0.1);
            DetectOptions level10 = Options(0.03, 0.000001, 0.9);

            // The result image is deleted so the later checks can show that nothing is written
            // when nothing is found.
            Assert.Equal(1, DetectDifference(dark, trail, "", result, ref level1));
            Assert.True(File.Exists(result));
            File.Delete(result);
            // Swapped frames: the trail vanishes instead of appearing, which does not count.
            Assert.Equal(0, DetectDifference(trail, dark, null, result, ref level1));
            // The mask's white band covers rows 0 to 9 and the trail starts at y=20, so the trail
            // lies wholly in the black part.
            Assert.Equal(0, DetectDifference(dark, trail, mask, result, ref level1));
            Assert.Equal(0, DetectDifference(dark, blob, null, result, ref level1));
            Assert.Equal(0, DetectDifference(dark, faint, null, result, ref level1));
            Assert.False(File.Exists(result));
            // The same faint trail counts under the looser level10 thresholds.
            Assert.Equal(1, DetectDifference(dark, faint, null, result, ref level10));
        }

        /// <summary>
        /// 読めないフレームは -2、書けない結果ファイルは -3。
        /// </summary>
        [Fact]
        public void ReportsUnreadableFrameAndUnwritableResult()
        {
            string dark = MakeFrame("dark.jpg", null);
            string trail = MakeFrame("trail.jpg", g => Trail(g, Color.White));
            string broken = Path.Combine(dir, "broken.jpg");
            File.WriteAllText(broken, "not an image");
            DetectOptions opt = Options(0.3, 0.0001, 0.1);

            Assert.Equal(-2, DetectDifference(dark, broken, null, Path.Combine(dir, "r.png"), ref opt));
            // The missing subfolder makes the result path unwritable.
            Assert.Equal(-3, DetectDifference(dark, trail, null, dir + "\\missing\\r.png", ref opt));
        }
    }
}
