using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Maintenance;
using Plugin.FileRename;
using SnooperPlugin.Interface;
using Xunit;

namespace Tests
{
    public class PluginTests : IDisposable
    {
        static readonly string Ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snpr.ini");
        static readonly string Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snpr.log");
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly StandardPlugin plugin = new FileRename();

        public PluginTests()
        {
            File.Delete(Ini);
            File.Delete(Log);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Recording(string name, string content)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, content);
            File.SetLastWriteTime(file, new DateTime(2026, 1, 2, 3, 4, 5));
            return file;
        }

        static void Save(string pattern, bool overWrite)
        {
            var ini = new IniFile(Ini);
            ini.Write("FILERENAME", "NewFilename", pattern);
            ini.Write("FILERENAME", "OverWrite", overWrite);
        }

        [Fact]
        public void InfoNamesThePlugin()
        {
            ProgInfo info = plugin.Info();
            Assert.Equal("File rename", info.Name);
            Assert.Equal("Renames a recording", info.Description);
            Assert.Equal(typeof(FileRename).Assembly.GetName().Version.ToString(), info.Version);
        }

        [Fact]
        public void ConfigureDialogSavesWhatWasTyped()
        {
            Save("old", false);
            string shown = null;
            EventHandler fill = null;
            fill = (sender, e) =>
            {
                Application.Idle -= fill;
                Form form = Application.OpenForms.Cast<Form>().Single();
                TextBox pattern = form.Controls.OfType<TextBox>().Single();
                shown = pattern.Text;
                pattern.Text = "%FILENAME%-%DATE%%EXTENSION%";
                form.Controls.OfType<CheckBox>().Single().Checked = true;
                ((Button)form.AcceptButton).PerformClick();
            };
            Application.Idle += fill;
            plugin.Configure();

            Assert.Equal("old", shown);
            var ini = new IniFile(Ini);
            Assert.Equal("%FILENAME%-%DATE%%EXTENSION%", ini.ReadString("FILERENAME", "NewFilename", null));
            Assert.True(ini.ReadBoolean("FILERENAME", "OverWrite", false));
        }

        [Fact]
        public void RecordingDoneRenamesByThePattern()
        {
            Save("%FILENAME%_%DATE%_%TIME%%EXTENSION%", false);
            string file = Recording("rec.wav", "new");
            string original = file;
            plugin.RecordingDone(ref file, false);

            Assert.Equal(Path.Combine(dir, "rec_2026-01-02_030405.wav"), file);
            Assert.Equal("new", File.ReadAllText(file));
            Assert.False(File.Exists(original));
            Assert.Contains("[INFO] [Plugin.FileRename] File " + original + " renamed to " + file, File.ReadAllText(Log));
        }

        [Fact]
        public void ExistingTargetIsReplacedOnlyWithOverWrite()
        {
            Save("target.wav", false);
            string target = Recording("target.wav", "old");
            string file = Recording("rec.wav", "new");
            plugin.RecordingDone(ref file, false);
            Assert.Equal(Path.Combine(dir, "rec.wav"), file);
            Assert.Equal("old", File.ReadAllText(target));
            Assert.True(File.Exists(file));
            Assert.Contains("[WARNING] [Plugin.FileRename] File already exist " + target, File.ReadAllText(Log));

            Save("target.wav", true);
            plugin.RecordingDone(ref file, false);
            Assert.Equal(target, file);
            Assert.Equal("new", File.ReadAllText(target));
            Assert.False(File.Exists(Path.Combine(dir, "rec.wav")));
        }

        [Fact]
        public void RecordingKeepsItsNameWithoutAPatternOrWithItsOwn()
        {
            string file = Recording("rec.wav", "new");
            plugin.RecordingDone(ref file, false);
            Save("%FILENAME%%EXTENSION%", true);
            plugin.RecordingDone(ref file, false);
            Assert.Equal(Path.Combine(dir, "rec.wav"), file);
            Assert.Equal("new", File.ReadAllText(file));
        }

        [Fact]
        public void DiscardedRecordingIsLeftAlone()
        {
            Save("renamed.wav", true);
            string file = Recording("rec.wav", "new");
            plugin.RecordingDone(ref file, true);
            Assert.Equal(Path.Combine(dir, "rec.wav"), file);
            Assert.True(File.Exists(file));
            Assert.False(File.Exists(Path.Combine(dir, "renamed.wav")));
        }

        [Fact]
        public void IniFileRoundTripWithDefaults()
        {
            string path = Path.Combine(dir, "settings.ini");
            var ini = new IniFile(path);
            Assert.Equal("none", ini.ReadString("A", "Name", "none"));
            Assert.True(ini.ReadBoolean("A", "Flag", true));
            Assert.False(File.Exists(path));

            ini.Write("A", "Name", "x=1");
            ini.Write("B", "Name", "other");
            ini.Write("A", "Flag", false);
            ini.Write("A", "Name", "y");
            Assert.Equal("y", ini.ReadString("A", "Name", null));
            Assert.Equal("other", ini.ReadString("B", "Name", null));
            Assert.False(ini.ReadBoolean("A", "Flag", true));
            Assert.Equal("none", ini.ReadString("B", "Missing", "none"));
            Assert.Equal(new[] { "[A]", "Flag=False", "Name=y", "[B]", "Name=other" }, File.ReadAllLines(path));
        }
    }
}
