/*
 * The command-line jobs: the setup's --path-tests, --test-install and --install, the installed
 * launcher's --self-test, and the installed uninstaller's --test.
 */
using System.Text;
using Xunit;

public class CommandTests {
    static readonly string[] PayloadFiles = { ".adlirota-release", "ObriRen_Baslat.pyc", "adlirota.check", "adlirota_transparent.png", "obriren.check", "runtime/python.exe", "runtime/pythonw.exe" };

    [Fact]
    public void PathTestsRefuseEveryUnsafeName() {
        using var machine = new Machine();
        Assert.Equal(0, machine.Run(Machine.Setup, "--path-tests").Code);
    }

    [Fact]
    public void TestInstallPublishesARelease_AndASecondOneRemovesOnlyTheOldRelease() {
        using var machine = new Machine();
        var root = machine.Install();
        Assert.Equal("ADLIROTA-MANAGED-SETUP-v1", File.ReadAllText(Path.Combine(root, ".adlirota-managed")));
        Assert.True(File.Exists(Path.Combine(root, "AdliRota.exe")) && File.Exists(Path.Combine(root, "AdliRota_Kaldir.exe")));
        var first = Machine.Release(root);
        Assert.Equal(PayloadFiles, Directory.GetFiles(first, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(first, f)).Order(StringComparer.Ordinal));
        Directory.CreateDirectory(Path.Combine(root, "releases", "unknown"));

        machine.Install();

        var second = Machine.Release(root);
        Assert.NotEqual(first, second);
        Assert.Equal(new[] { second, Path.Combine(root, "releases", "unknown") }.Order(), Directory.GetDirectories(Path.Combine(root, "releases")).Order());
    }

    [Fact]
    public void InstallPrintsItsProgress_AndRefusesTheUserProfile() {
        using var machine = new Machine();
        var install = machine.Run(Machine.Setup, "--install", Path.Combine(machine.Dir, "app"));
        Assert.Equal(0, install.Code);
        Assert.Equal("82 Başlatıcılar hazırlanıyor…\n100 Kurulum tamamlandı.\n", install.Out);
        // No WScript.Shell under Mono: the shortcuts fail, are recorded, and the install goes on.
        Assert.Contains("Unmanaged activation is not supported", File.ReadAllText(Path.Combine(machine.Dir, "app", "kurulum_kisayol_uyarisi.txt")));

        var refused = machine.Run(Machine.Setup, "--install", machine.Home);
        Assert.Equal(1, refused.Code);
        Assert.Contains("Kurulum için ayrı bir klasör seçin.", refused.Err);
    }

    [Fact]
    public void APayloadThatDoesNotMatchTheIntegrityHashIsRefused() {
        using var machine = new Machine();
        var check = File.ReadAllBytes(Path.Combine(Machine.Release(machine.Install()), "adlirota.check"));
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(check));
        // The setup's compiled hash, one digit changed: the embedded adlirota.check no longer matches it.
        var setup = File.ReadAllBytes(Machine.Setup);
        var at = setup.AsSpan().IndexOf(Encoding.Unicode.GetBytes(hash));
        Assert.True(at > 0);
        setup[at] = (byte)(setup[at] == '0' ? '1' : '0');
        var changed = Path.Combine(machine.Dir, "setup.exe");
        File.WriteAllBytes(changed, setup);

        var run = machine.Run(changed, "--test-install", Path.Combine(machine.Dir, "other"));

        Assert.Equal(1, run.Code);
        Assert.Contains("Kurulum paketi doğrulanamadı", run.Err);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(machine.Dir, "other", "releases")));
    }

    [Fact]
    public void SelfTestStartsTheRuntimeInTheRelease_WithTheAdliRotaDataFolder() {
        using var machine = new Machine();
        var root = machine.Install();
        var release = Machine.Release(root);

        var run = machine.Run(Path.Combine(root, "AdliRota.exe"), "--self-test");

        Assert.Equal(0, run.Code);
        Assert.Equal("runtime stand-in: args=[-I] [-B] [" + release + "/ObriRen_Baslat.pyc] [--self-test] cwd=" + release + " OBRIREN_DATA_HOME=" + machine.Data + "\n", run.Out);
    }

    [Theory]
    [InlineData("changed runtime", "Kritik program dosyası değiştirilmiş: python.exe")]
    [InlineData("unlisted library", "Tanımsız program dosyası: extra.dll")]
    [InlineData("unlisted changed code", "Kritik program dosyası değiştirilmiş: obriren.code")]
    [InlineData("release outside releases/", "Kurulum yolu geçersiz.")]
    public void SelfTestRefusesAnUntrustedRelease(string change, string message) {
        using var machine = new Machine();
        var root = machine.Install();
        var release = Machine.Release(root);
        if (change == "changed runtime") File.AppendAllText(Path.Combine(release, "runtime", "python.exe"), "x");
        if (change == "unlisted library") File.WriteAllText(Path.Combine(release, "extra.dll"), "");
        if (change == "unlisted changed code") File.WriteAllText(Path.Combine(release, "obriren.code"), "changed");
        if (change == "release outside releases/") File.WriteAllText(Path.Combine(root, "current.txt"), "releases/../releases/" + Path.GetFileName(release));

        var run = machine.Run(Path.Combine(root, "AdliRota.exe"), "--self-test");

        Assert.Equal(1, run.Code);
        Assert.Equal(message + "\n", run.Err);
        Assert.Equal("", run.Out);
    }

    [Fact]
    public void UninstallTestRemovesTheProgramFilesAndRelease_OnlyUnderItsOwnMarker() {
        using var machine = new Machine();
        var root = machine.Install();
        var uninstall = Path.Combine(root, "AdliRota_Kaldir.exe");
        Directory.CreateDirectory(Path.Combine(root, "releases", "unknown"));
        File.WriteAllText(Path.Combine(root, ".adlirota-managed"), "ADLIROTA-MANAGED-SETUP-v1\n");
        var before = machine.Snapshot();

        var refused = machine.Run(uninstall, "--test");
        Assert.Equal(1, refused.Code);
        Assert.Contains("Kurulum işareti doğrulanamadı.", refused.Err);
        Assert.Equal(before, machine.Snapshot());

        File.WriteAllText(Path.Combine(root, ".adlirota-managed"), "ADLIROTA-MANAGED-SETUP-v1");
        Assert.Equal(0, machine.Run(uninstall, "--test").Code);
        Assert.Equal(new[] { uninstall, Path.Combine(root, "releases"), Path.Combine(root, "releases", "unknown") },
            Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal));
    }
}
