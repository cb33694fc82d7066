/*
 * Checks shared helpers and the launcher. Consts.ProgramDataPath must be a folder under the
 * machine-wide application data folder, ending in a separator. CommonUtils.AppendText must create
 * a missing file and then append in the encoding it is given. Launcher's private Main is reached
 * by reflection and must return quietly unless it gets exactly three arguments.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Common;
using UNOCommon;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void ProgramDataPathIsFolderUnderCommonApplicationData()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Assert.StartsWith(root, Consts.ProgramDataPath);
            Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), Consts.ProgramDataPath);
        }

        [Fact]
        public void AppendTextCreatesThenAppendsInGivenEncoding()
        {
            var path = Path.GetTempFileName();
            // GetTempFileName creates the file, so it is deleted here to make the first AppendText
            // take the create path.
            File.Delete(path);
            var sjis = Encoding.GetEncoding("Shift_JIS");
            CommonUtils.AppendText(path, "ロック", sjis);
            CommonUtils.AppendText(path, "解除", sjis);
            // The bytes are compared rather than the text, so the check proves that both writes
            // used Shift_JIS and not a default encoding.
            Assert.Equal(sjis.GetBytes("ロック解除"), File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void LauncherWorksOnlyWithThreeArguments()
        {
            var main = Assembly.Load("Launcher").GetType("Launcher.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Calls with zero and two arguments pass only if Main returns without throwing.
            main.Invoke(null, new object[] { new string[0] });
            main.Invoke(null, new object[] { new[] { "a", "b" } });
            // With three it goes on to watch the registry through WMI, which Mono does not have.
            var e = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new[] { "a", "b", "c" } }));
            Assert.IsType<NotImplementedException>(e.InnerException);
        }
    }
}
