/*
 * Checks that a MainForm built as Program builds it shows settings persisted through Options: the
 * test saves known values, opens the form, reads its controls by name, and finally saves back an
 * Options created before the change.
 */
using System.Windows.Forms;
using Xunit;

namespace ShootingStarDetector.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// 起動: 前回終了時に保存された設定が、Program と同じく生成した MainForm に表示される。
        /// </summary>
        [Fact]
        public void StartShowsSavedSettings()
        {
            // Created before the test values are saved and saved again in finally, so the test
            // values don't stay persisted.
            Options userOptions = new Options();
            try
            {
                Options options = new Options();
                options.Sensitivity = 7;
                options.Recursive = true;
                options.OutputToSrcFolder = true;
                options.ResultFilePrefix = "hit_";
                options.SrcPath = "/photos/night";
                options.DstPath = "/photos/stars";
                options.Save();

                using (MainForm form = new MainForm())
                {
                    Assert.Equal("ShootingStarDetector", form.Text);
                    // Find with true searches nested containers; the Controls indexer looks only
                    // at direct children.
                    Assert.Equal(7, ((TrackBar)form.Controls.Find("SensitivityTrack", true)[0]).Value);
                    Assert.True(((CheckBox)form.Controls["recursiveCheck"]).Checked);
                    Assert.True(((CheckBox)form.Controls["OutputToSrcPathCheck"]).Checked);
                    // With OutputToSrcFolder checked the destination box is expected to be
                    // disabled while still holding its text.
                    Assert.False(form.Controls["DstPathText"].Enabled);
                    Assert.Equal("hit_", form.Controls["ResultFilePrefixText"].Text);
                    Assert.Equal("/photos/night", form.Controls["SrcPathText"].Text);
                    Assert.Equal("/photos/stars", form.Controls["DstPathText"].Text);
                }
            }
            finally
            {
                userOptions.Save();
            }
        }
    }
}
