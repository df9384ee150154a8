/*
 * Checks the installer check program's input rules: JSON parsing of the identity handoff payload,
 * the attempt id format, path containment, and how Main maps arguments to a mode. Most tests take
 * one accepted value and a list of malformed ones, each of which must throw or be refused.
 */
using System.Text;
using CydaNo.InstallerCheck;
using InstallerProgram = CydaNo.InstallerCheck.Program;

namespace CydaNo.Tests.InstallerCheck;

public sealed class InstallerCheckTests
{
    [Fact]
    public void ParsePayloadAcceptsOnlyTheVersionedSidObject()
    {
        var payload = InstallerIdentityHandoff.ParsePayload(Encoding.UTF8.GetBytes("{\"version\":1,\"sid\":\"S-1-5-21-1-2-3-1001\"}"));
        Assert.Equal("S-1-5-21-1-2-3-1001", payload.Sid);

        // The rejected inputs are: empty bytes, version 2, version as a string, a numeric sid, an
        // extra property, a duplicated key, an array root, and a 300-character sid.
        foreach (var json in new[]
        {
            "",
            "{\"version\":2,\"sid\":\"S-1-5-21-1-2-3-1001\"}",
            "{\"version\":\"1\",\"sid\":\"S-1-5-21-1-2-3-1001\"}",
            "{\"version\":1,\"sid\":5}",
            "{\"version\":1,\"sid\":\"S-1-5-21-1-2-3-1001\",\"extra\":0}",
            "{\"version\":1,\"version\":1}",
            "[1,2]",
            "{\"version\":1,\"sid\":\"" + new string('1', 300) + "\"}",
        })
        {
            Assert.ThrowsAny<Exception>(() => InstallerIdentityHandoff.ParsePayload(Encoding.UTF8.GetBytes(json)));
        }
    }

    [Fact]
    public void AttemptIdsAreExactlyThirtyTwoHexDigits()
    {
        InstallerIdentityHandoff.ValidateAttemptId("0123456789abcdefABCDEF0123456789");
        // The accepted id mixes lower- and upper-case hex. The rejected ids are: empty, 31 and 33
        // characters, a non-hex 'g', and a 32-character value starting with a parent-directory
        // path segment.
        foreach (var id in new[] { "", "0123456789abcdef0123456789abcde", "0123456789abcdef0123456789abcdef0", "0123456789abcdef0123456789abcdeg", @"..\3456789abcdef0123456789abcdef" })
        {
            Assert.Throws<InvalidDataException>(() => InstallerIdentityHandoff.ValidateAttemptId(id));
        }
    }

    [Fact]
    public void IsDescendantNeedsASeparatorAfterTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "A");
        Assert.True(InstallerIdentityHandoff.IsDescendant(root, Path.Combine(root, "B")));
        Assert.True(InstallerIdentityHandoff.IsDescendant(root + Path.DirectorySeparatorChar, Path.Combine(root, "B")));
        // root + "B" shares the text prefix but names the sibling folder "AB", so a plain prefix
        // match would wrongly accept it. The root is also not its own descendant.
        Assert.False(InstallerIdentityHandoff.IsDescendant(root, root + "B"));
        Assert.False(InstallerIdentityHandoff.IsDescendant(root, root));
    }

    [Fact]
    public void MainRefusesArgumentsThatMatchNoMode()
    {
        string[][] commandLines = [[], ["--bogus"], ["--acl-self-test", "extra"], ["--create-identity-handoff"], ["--consume-identity-handoff", "a", "b"], ["--ACL-SELF-TEST"]];
        foreach (var args in commandLines)
        {
            // Every line here must return 64: no arguments, an unknown flag, a known flag with a
            // missing or extra argument, and a flag in the wrong case.
            Assert.Equal(64, InstallerProgram.Main(args));
        }
    }
}
