/*
 * Checks that ProActivationService reports a refused key and an unreachable license server as
 * failed results carrying a message, not as exceptions. The first test runs license_server.py
 * under python3 and takes the URL from the first line it prints.
 */
using System.Diagnostics;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class ProActivationTests
{
    [Fact]
    public async Task TheLicenceServerStandInRefusesAKey()
    {
        // Standard output is redirected so that the URL line can be read below.
        using var server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(ServerSetup.StubsPath, "license_server.py"), "0" },
            RedirectStandardOutput = true
        })!;
        try
        {
            var url = await server.StandardOutput.ReadLineAsync();
            var service = new ProActivationService(new AppConfiguration { LicenseServerUrl = url! });

            var result = await service.ActivateAsync("ABCD-EFGH");

            Assert.False(result.Ok);
            Assert.StartsWith("유효하지 않은 활성화 키입니다.", result.Message);
        }
        finally
        {
            // Killing the process in finally keeps it from outliving a failed assertion.
            server.Kill();
        }
    }

    [Fact]
    public async Task AnUnreachableLicenceServerIsARefusal()
    {
        // FreePort gives back a port that has already been released, so nothing is expected to be
        // listening there.
        var service = new ProActivationService(new AppConfiguration { LicenseServerUrl = $"http://127.0.0.1:{ServerSetup.FreePort()}/activate" });

        var result = await service.ActivateAsync("ABCD-EFGH");

        Assert.False(result.Ok);
        Assert.StartsWith("라이선스 서버에 연결할 수 없습니다", result.Message);
    }
}
