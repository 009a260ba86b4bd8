/*
 * Tests ConfigurationFile against real files. NewConfig gives each test its own temporary base
 * folder holding default/app.cfg. The tests then load that file and check typed lookups, defaults,
 * edits, saving and reloading. Others cover deleting named configurations, relative paths, the
 * error codes, and the component names and log folder read from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Qualevex.Utilities;
using Xunit;

/// <summary>
/// SyslogTests has the same collection name, and xUnit runs the tests of one collection one at a
/// time. The tests here change the process-wide current directory, so those tests cannot run
/// alongside them.
/// </summary>
[Collection("current directory")]
public class ConfigurationFileTests {
    // A base folder B holding B/default/app.cfg; returns the file's path.
    static string NewConfig(out string baseDir) {
        // The GUID in "N" form has no hyphens and makes the folder name unique, so no two tests
        // share files.
        baseDir = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(baseDir, "default"));
        string path = Path.Combine(baseDir, "default", "app.cfg");
        // The file mixes a comment line, a blank line, an int, a string, a double and a mixed
        // array. It also assigns x twice, first 1 and then 3.
        File.WriteAllText(path, "// a comment\nx = 1;\n\nname = \"pump\";\nratio = 2.5;\narr = [1, 2.5, \"a\"];\nx = 3;\n");
        return path;
    }

    [Fact]
    public void LoadsLooksUpEditsAndSaves() {
        string baseDir;
        string path = NewConfig(out baseDir);
        ConfigurationFile cfg = new ConfigurationFile();
        Assert.Equal(ConfigurationFile.Error_code.OK, cfg.load(path));

        int x; double ratio; string name; short s; long l;
        // x was assigned 1 and later 3, and the lookup returns 3, the later assignment.
        Assert.True(cfg.GetConfigVal("x", out x));
        Assert.Equal(3, x);
        Assert.True(cfg.GetConfigVal("ratio", out ratio));
        Assert.Equal(2.5, ratio);
        Assert.True(cfg.GetConfigVal("name", out name));
        Assert.Equal("pump", name);
        Assert.False(cfg.GetConfigVal("missing", out l));
        // For a missing name the Default form returns false and hands back the default, 4.
        Assert.False(cfg.GetConfigValDefault("missing", out s, (short)4));
        Assert.Equal(4, s);
        // The stored int 3 is read as a long, so the Default form returns true and ignores 9.
        Assert.True(cfg.GetConfigValDefault("x", out l, 9L));
        Assert.Equal(3L, l);
        // The stored string "pump" cannot be read as an int, so this returns false and hands back
        // the default 5, as for a missing name.
        Assert.False(cfg.GetConfigValDefault("name", out x, 5));
        Assert.Equal(5, x);

        // A freshly loaded file reports no pending changes.
        Assert.False(cfg.GetConfigValuesChanged());
        cfg.AddConfigVal("speed", 40);
        // AddConfigVal on the existing name x replaces its int with a string; the reload below
        // reads back "seven".
        cfg.AddConfigVal("x", "seven");
        // 1L << 40 is 1099511627776, too large for an int, and it comes back as a long after the
        // reload.
        cfg.AddConfigVal("big", 1L << 40);
        cfg.AddConfigVal("ratio", 0.5);
        Assert.True(cfg.EditConfigVal("name", "valve"));
        // EditConfigVal returns false for a name that is not in the file.
        Assert.False(cfg.EditConfigVal("nothing", 1.0));
        Assert.True(cfg.GetConfigValuesChanged());
        Assert.Equal(ConfigurationFile.Error_code.OK, cfg.save());
        // Saving clears the changed flag.
        Assert.False(cfg.GetConfigValuesChanged());

        // A second instance reads from disk, which shows that save wrote every added and edited
        // value.
        ConfigurationFile again = new ConfigurationFile();
        Assert.Equal(ConfigurationFile.Error_code.OK, again.load(path));
        Assert.True(again.GetConfigVal("speed", out x));
        Assert.Equal(40, x);
        Assert.True(again.GetConfigValDefault("x", out name, ""));
        Assert.Equal("seven", name);
        Assert.True(again.GetConfigValDefault("big", out l, 0L));
        Assert.Equal(1L << 40, l);
        Assert.True(again.GetConfigValDefault("ratio", out ratio, 0.0));
        Assert.Equal(0.5, ratio);
        Assert.True(again.GetConfigVal("name", out name));
        Assert.Equal("valve", name);
    }

    [Fact]
    public void ReloadReadsTheLoadedFileAgain() {
        string baseDir;
        string path = NewConfig(out baseDir);
        ConfigurationFile cfg = new ConfigurationFile();
        // With no file loaded yet, reload reports NOEXIST.
        Assert.Equal(ConfigurationFile.Error_code.NOEXIST, cfg.reload());
        cfg.load(path);
        // The file is rewritten outside cfg, and reload reads that new content from the path given
        // to load.
        File.WriteAllText(path, "x = 8;\n");
        Assert.Equal(ConfigurationFile.Error_code.OK, cfg.reload());
        int x;
        Assert.True(cfg.GetConfigVal("x", out x));
        Assert.Equal(8, x);
        File.Delete(path);
        Assert.Equal(ConfigurationFile.Error_code.NOEXIST, cfg.reload());
    }

    [Fact]
    public void ArrayValuesReachTheCaller() {
        string baseDir;
        ConfigurationFile cfg = new ConfigurationFile();
        cfg.load(NewConfig(out baseDir));
        IList<ConfigValue> arr;
        // The array comes back as an IList of ConfigValue with three elements; its third element
        // holds the string "a".
        Assert.True(cfg.GetConfigVal("arr", out arr));
        Assert.Equal(3, arr.Count);
        Assert.Equal("a", arr[2].GetString());
        // Asking for a scalar as an array returns false and sets the out list to null.
        Assert.False(cfg.GetConfigVal("x", out arr));
        Assert.Null(arr);
    }

    [Fact]
    public void DeleteConfigurationDeletesTheNamedConfigurationsFile() {
        string baseDir;
        string path = NewConfig(out baseDir);
        string other = Path.Combine(baseDir, "other", "app.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(other));
        File.WriteAllText(other, "y = 2;\n");
        // This makes dir/app.cfg a folder rather than a file, so deleting that configuration has
        // no file to remove.
        Directory.CreateDirectory(Path.Combine(baseDir, "dir", "app.cfg"));

        ConfigurationFile cfg = new ConfigurationFile();
        // Before any load, there is nothing to delete.
        Assert.False(cfg.DeleteConfiguration());
        cfg.load(path);
        // The configuration folder is the base two levels above the file, not the folder that
        // holds it.
        Assert.Equal(baseDir, cfg.GetCfgDirPath());
        Assert.False(cfg.DeleteConfiguration("dir"));
        // A name with a NUL character returns false and throws no exception.
        Assert.False(cfg.DeleteConfiguration("bad\0name"));
        // A named configuration is the loaded file's name, app.cfg, in the folder of that name
        // under the base. Deleting "other" removes only its file and leaves the loaded one.
        Assert.True(cfg.DeleteConfiguration("other"));
        Assert.False(File.Exists(other));
        Assert.True(File.Exists(path));
        // With no name, DeleteConfiguration removes the loaded file itself.
        Assert.True(cfg.DeleteConfiguration());
        Assert.False(File.Exists(path));
        // After deletion, save does not recreate the file and reports NOEXIST.
        Assert.Equal(ConfigurationFile.Error_code.NOEXIST, cfg.save());
    }

    [Fact]
    public void RelativePathsWorkAsAbsoluteOnes() {
        string baseDir;
        string path = NewConfig(out baseDir);
        string cwd = Environment.CurrentDirectory;
        try {
            // The current directory becomes the temporary folder, so the base folder can be named
            // by its bare folder name.
            Environment.CurrentDirectory = Path.GetDirectoryName(baseDir);
            string relBase = Path.GetFileName(baseDir);
            ConfigurationFile cfg = new ConfigurationFile();
            Assert.Equal(ConfigurationFile.Error_code.OK, cfg.load(relBase + "/default/app.cfg"));
            // The configuration folder keeps the relative form it was given.
            Assert.Equal(relBase, cfg.GetCfgDirPath());
            cfg.AddConfigVal("z", 1);
            Assert.Equal(ConfigurationFile.Error_code.OK, cfg.save());
            // The saved entry is written in the "name = value;" form.
            Assert.Contains("z = 1;", File.ReadAllText(path));
            Assert.True(cfg.DeleteConfiguration());
            Assert.False(File.Exists(path));

            Environment.CurrentDirectory = Path.Combine(baseDir, "default");
            File.WriteAllText("app.cfg", "x = 1;\n");
            // A bare file name with no folder part still loads and saves.
            Assert.Equal(ConfigurationFile.Error_code.OK, cfg.load("app.cfg"));
            Assert.Equal(ConfigurationFile.Error_code.OK, cfg.save());
        }
        finally {
            // The current directory is process-wide, so it is restored even when an assertion
            // fails.
            Environment.CurrentDirectory = cwd;
        }
    }

    [Fact]
    public void SaveAsAndLoadReportTheirErrors() {
        string baseDir;
        string path = NewConfig(out baseDir);
        ConfigurationFile cfg = new ConfigurationFile();
        // Loading a missing file reports NOEXIST, and a later save with nothing loaded also
        // reports NOEXIST.
        Assert.Equal(ConfigurationFile.Error_code.NOEXIST, cfg.load(Path.Combine(baseDir, "none.cfg")));
        Assert.Equal(ConfigurationFile.Error_code.NOEXIST, cfg.save());
        cfg.load(path);
        string copy = Path.Combine(baseDir, "copy", "new", "app.cfg");
        // save_as creates the missing copy/new folders.
        Assert.Equal(ConfigurationFile.Error_code.OK, cfg.save_as(copy, false));
        // With overwrite false, an existing target gives EXIST; with true, the same target is
        // written.
        Assert.Equal(ConfigurationFile.Error_code.EXIST, cfg.save_as(copy, false));
        Assert.Equal(ConfigurationFile.Error_code.OK, cfg.save_as(copy, true));
        Assert.Equal(ConfigurationFile.Error_code.OK, new ConfigurationFile().load(copy));

        File.WriteAllText(path, "x = 1;\nnot an assignment\n");
        // A line that is not an assignment makes load throw rather than return an error code.
        Assert.ThrowsAny<Exception>(() => cfg.load(path));
    }

    [Fact]
    public void ComponentNamesAndTheLogFolderComeFromTheFile() {
        string baseDir;
        string path = NewConfig(out baseDir);
        File.AppendAllText(path, "Pump_2_Component_Name = \"main pump\";\nLOG_DIR_PATH = \"/var/log/x\";\n");
        ConfigurationFile cfg = new ConfigurationFile();
        // Before anything is loaded, the log folder is "../logs".
        Assert.Equal("../logs", cfg.GetLogDirPath());
        cfg.load(path);
        // The name comes from the entry "<base>_<n>_Component_Name". Without such an entry it is
        // "<base>_<n>", as for Pump 3, and with -1 it is the bare base name.
        Assert.Equal("main pump", cfg.GetComponentName("Pump", 2));
        Assert.Equal("Pump_3", cfg.GetComponentName("Pump", 3));
        Assert.Equal("Valve", cfg.GetComponentName("Valve", -1));
        Assert.Equal("/var/log/x", cfg.GetLogDirPath());
        Assert.True(cfg.IsRoot());
    }
}
