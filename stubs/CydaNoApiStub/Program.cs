// Stand-in for the CydaNo backend (not the real service), started by hand:
//   dotnet run --project stubs/CydaNoApiStub -- --urls https://127.0.0.1:5443
// Billing answers unpaid: only a test's own MarkPaid completes a registration, and an account
// without a paid plan is refused VPN service. Each sign-in email is a console line; opening its
// link confirms that sign-in.
using CydaNo.Stubs.Api;

await using CydaNoApiStubServer server = await CydaNoApiStubServer.StartAsync(args);
Console.WriteLine($"CydaNo API stub listening on {server.BaseAddress} (seeded account {CydaNoApiStubServer.SeededEmail}); Ctrl+C stops it.");
await server.WaitForShutdownAsync();
