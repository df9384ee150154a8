// Stand-in for the CydaNo backend (not the real service), started by hand:
//   dotnet run --project stubs/CydaNoApiStub -- --urls http://127.0.0.1:5080
// Lines typed on the console stand for what happens outside the app:
//   paid <registration id>   the card payment succeeds
//   approve <email>          the link in the newest sign-in email is opened
using CydaNo.Stubs.Api;

await using CydaNoApiStubServer server = await CydaNoApiStubServer.StartAsync(args);
Console.WriteLine($"CydaNo API stub listening on {server.BaseAddress} (seeded account {CydaNoApiStubServer.SeededEmail}); Ctrl+C stops it.");
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool done = words switch
        {
            ["paid", var id] => server.MarkPaid(id),
            ["approve", var email] => server.ApproveChallenge(email),
            _ => false,
        };
        Console.WriteLine(done ? "ok" : "nothing to do (paid <registration id> | approve <email>)");
    }
});
await server.WaitForShutdownAsync();
