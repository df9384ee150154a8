// Stand-in for the CydaNo backend (not the real service), started by hand:
//   dotnet run --project stubs/CydaNoApiStub -- --urls http://127.0.0.1:5080
// Billing answers unpaid and sign-in emails are never approved here: only a test's own call
// (MarkPaid, ApproveChallenge) completes a registration or a sign-in.
using CydaNo.Stubs.Api;

await using CydaNoApiStubServer server = await CydaNoApiStubServer.StartAsync(args);
Console.WriteLine($"CydaNo API stub listening on {server.BaseAddress} (seeded account {CydaNoApiStubServer.SeededEmail}); Ctrl+C stops it.");
await server.WaitForShutdownAsync();
