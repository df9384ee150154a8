/*
 * Hands the current user's SID from one process to a later one through a per-attempt folder under
 * that user's local application data. Create resolves the running identity, builds the protected
 * folder chain, logs stage lines to status.jsonl and writes a small JSON payload holding the SID.
 * ConsumeCore finds that folder by searching every profile registered on the machine, checks
 * owner, ACLs, reparse points and payload content, returns the SID and deletes the folder. Both
 * sides rely on ValidateSecurity's rule that each checked folder and file has a protected ACL
 * granting full control to exactly the owner, LocalSystem and Administrators. The consuming side
 * re-parses the stage lines and copies them into a machine-wide journal under common application
 * data.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaNo.InstallerCheck;

internal static class InstallerIdentityHandoff
{
    /// <summary>
    /// Written into every payload, and ParsePayload rejects any other value, so changing it makes
    /// payloads written with the old value unreadable.
    /// </summary>
    internal const int FormatVersion = 1;
    /// <summary>
    /// Enforced when writing the payload, on the file length before reading, and again in
    /// ParsePayload; a version-and-SID object fits well under it.
    /// </summary>
    internal const int MaximumPayloadBytes = 256;
    /// <summary>
    /// Create combines this with the caller's local application data, and FindCandidates with each
    /// profile's AppData\Local, so both sides reach the same folder only while those two bases
    /// agree.
    /// </summary>
    private const string RootRelativePath = @"CydaNo\InstallerHandoff";
    private const string PayloadName = "identity.json";
    private const string StatusName = "status.jsonl";
    /// <summary>
    /// No byte order mark, so the first status line begins directly with '{'; the second argument
    /// makes decoding throw on invalid bytes when status lines are read back.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false, true);

    /// <summary>
    /// The lowercase JSON names set here are the exact names ParsePayload looks up, so renaming
    /// either side breaks the handoff.
    /// </summary>
    internal sealed record HandoffPayload(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("sid")] string Sid);

    /// <summary>
    /// Returns an IdentityHandoffExit code instead of throwing: each phase maps its own failures to
    /// its own code, and the outer catch maps anything else, including an invalid attempt id, to
    /// DestinationValidationFailed.
    /// </summary>
    public static int Create(string attemptId)
    {
        SecurityIdentifier? user = null;
        string? directory = null;
        try
        {
            ValidateAttemptId(attemptId);
            try
            {
                // A null User is treated as a failure, and ValidateUserSid refuses service
                // accounts and the Administrators group, so running as LocalSystem yields
                // IdentityResolutionFailed.
                user = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException();
                ValidateUserSid(user);
            }
            catch (Exception) { return (int)IdentityHandoffExit.IdentityResolutionFailed; }
            try
            {
                string localRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                if (string.IsNullOrWhiteSpace(localRoot))
                    throw new UnauthorizedAccessException();
                // With root and candidate equal, only the local application data folder itself is
                // checked for being a reparse point.
                RejectReparseChain(localRoot, localRoot);
                string root = Path.GetFullPath(Path.Combine(localRoot, RootRelativePath));
                // Guards against the relative path resolving outside local application data, for
                // instance through ".." segments.
                if (!IsDescendant(localRoot, root))
                    throw new UnauthorizedAccessException();
                // Checks every folder that already exists between local application data and the
                // handoff root; folders not yet created are skipped and secured as they are made.
                RejectReparseChain(localRoot, root);
                CreateSecuredDirectory(root, user);
                // Runs before the new attempt folder exists, so it can never remove the folder
                // this call is about to use.
                CleanupStale(root, user, DateTime.UtcNow);
                directory = Path.Combine(root, attemptId);
                // An attempt folder that already exists is reused only if its ACL passes
                // validation; a leftover payload in it then makes the CreateNew open below fail.
                CreateSecuredDirectory(directory, user);
                // The first WriteStage call creates status.jsonl and the next two append; the
                // earlier stages are recorded only now because the status file lives inside the
                // attempt folder.
                WriteStage(directory, "ProcessStarted", 0, null, user);
                WriteStage(directory, "IdentityResolved", 0, null, user);
                WriteStage(directory, "DestinationValidated", 0, null, user);
            }
            catch (Exception exception)
            {
                // If the failure happened before the attempt path was set, directory is still null
                // and all three helpers return without doing anything.
                TryWriteFailure(directory, "DestinationValidated", exception, user);
                TryPersistLocalFailure(directory, "DestinationValidated", exception, user);
                TryDeleteAttempt(directory, user);
                return (int)IdentityHandoffExit.DestinationValidationFailed;
            }
            try
            {
                string payload = Path.Combine(directory, PayloadName);
                // Serializes to a single object such as {"version":1,"sid":"S-1-5-21-..."},
                // matching the shape ParsePayload demands.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new HandoffPayload(FormatVersion, user.Value));
                if (bytes.Length > MaximumPayloadBytes) throw new InvalidDataException();
                // CreateNew refuses an existing payload instead of overwriting it, and
                // FileShare.None keeps other handles out while the file is secured and written.
                using (var stream = new FileStream(payload, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, Options = FileOptions.WriteThrough }))
                {
                    // Applied before any bytes are written, replacing the rules inherited from the
                    // folder with the explicit protected set that ValidateSecurity later demands
                    // of this file.
                    new FileInfo(payload).SetAccessControl((FileSecurity)CreateSecurity(user, false));
                    stream.Write(bytes);
                    // The data is forced to disk before the SidFileWritten stage is logged and
                    // success is returned.
                    stream.Flush(flushToDisk: true);
                    WriteStage(directory, "SidFileWritten", 0, null, user);
                    return (int)IdentityHandoffExit.Success;
                }
            }
            catch (Exception exception)
            {
                // Deleting the attempt folder here also removes a partially written payload,
                // provided the folder's ACL still validates.
                TryWriteFailure(directory, "SidFileWritten", exception, user);
                TryPersistLocalFailure(directory, "SidFileWritten", exception, user);
                TryDeleteAttempt(directory, user);
                return (int)IdentityHandoffExit.SidHandoffWriteFailed;
            }
        }
        catch { return (int)IdentityHandoffExit.DestinationValidationFailed; }
    }

    /// <summary>
    /// Public entry point; always copies stage lines to the machine journal.
    /// </summary>
    public static string Consume(string attemptId) => ConsumeCore(attemptId, persistJournal: true);

    /// <summary>
    /// Returns the validated SID string or throws HandoffException; with persistJournal false it
    /// still logs stages and deletes the folder but never touches the machine journal.
    /// </summary>
    internal static string ConsumeCore(string attemptId, bool persistJournal)
    {
        string? directory = null;
        SecurityIdentifier? owner = null;
        bool success = false;
        try
        {
            ValidateAttemptId(attemptId);
            var candidates = FindCandidates(attemptId);
            // No match and several matches are both refused; several arise when more than one
            // profile holds a folder with this attempt id.
            if (candidates.Length != 1) throw new InvalidDataException();
            directory = candidates[0];
            string parent = Directory.GetParent(directory)?.FullName ?? throw new InvalidDataException();
            // Walks from the attempt folder up to its parent, refusing if either one is a reparse
            // point.
            RejectReparseChain(parent, directory);
            var directoryAcl = new DirectoryInfo(directory).GetAccessControl();
            // The folder's owner becomes the reference identity: every later ACL check compares
            // against it, and the payload SID must equal it.
            owner = GetOwner(directoryAcl);
            ValidateUserSid(owner);
            ValidateSecurity(directoryAcl, owner);
            // The handoff root must carry the same protected ACL and the same owner as the attempt
            // folder.
            ValidateSecurity(new DirectoryInfo(parent).GetAccessControl(), owner);
            string payload = Path.Combine(directory, PayloadName);
            if (!File.Exists(payload) || (File.GetAttributes(payload) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException();
            // The exclusive handle is held while the ACL and length are checked and the bytes
            // read, so the file cannot be swapped or changed in between.
            using var stream = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.None);
            ValidateSecurity(new FileInfo(payload).GetAccessControl(), owner);
            if (stream.Length <= 0 || stream.Length > MaximumPayloadBytes) throw new InvalidDataException();
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // ReadExactly fills the buffer or throws; this further confirms that nothing remains
            // past the expected length.
            if (stream.Position != stream.Length) throw new InvalidDataException();
            var value = ParsePayload(bytes);
            // The constructor throws on a string that is not a well-formed SID, which the catch
            // turns into ElevatedHandoffValidationFailed.
            var sid = new SecurityIdentifier(value.Sid);
            ValidateUserSid(sid);
            if (!owner.Equals(sid)) throw new UnauthorizedAccessException();
            // Set before the stage write, so even if logging throws, the finally block still
            // deletes the folder and reports a delete failure.
            success = true;
            WriteStage(directory, "HandoffValidated", 0, null, owner);
            if (persistJournal) PersistSanitizedJournal(directory);
            return sid.Value;
        }
        catch (Exception exception)
        {
            TryWriteFailure(directory, "HandoffValidated", exception, owner);
            // On failure the status lines reach the journal only while the folder's ACL still
            // validates.
            if (persistJournal && directory is not null && owner is not null && CanDeleteAttempt(directory, owner))
                PersistSanitizedJournal(directory);
            throw new HandoffException(IdentityHandoffExit.ElevatedHandoffValidationFailed, exception);
        }
        finally
        {
            // After success the folder is always deleted; after a failure only when its ACL still
            // validates, so folders that fail validation are left untouched.
            if (directory is not null && owner is not null && (success || CanDeleteAttempt(directory, owner)))
                try
                {
                    DeleteAttempt(directory, owner);
                    if (persistJournal) PersistFinalStage("HandoffDeleted", 0, null);
                }
                catch (Exception exception)
                {
                    // Delete errors surface only after success; after a validation failure they
                    // are dropped and the HandoffException from the catch keeps propagating.
                    if (success)
                    {
                        if (persistJournal) PersistFinalStage("HandoffDeleted", exception.HResult, exception);
                        throw new HandoffException(IdentityHandoffExit.HandoffDeleteFailed, exception);
                    }
                }
        }
    }

    internal static HandoffPayload ParsePayload(ReadOnlySpan<byte> bytes)
    {
        // An empty span or one over 256 bytes is rejected before any JSON parsing; malformed JSON
        // then throws from Parse.
        if (bytes.Length <= 0 || bytes.Length > MaximumPayloadBytes) throw new InvalidDataException();
        using var document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        // Requires exactly two properties, so {"version":1,"sid":"x","extra":0} fails, and
        // {"version":1,"version":1} passes this count but fails the sid lookup.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2)
            throw new InvalidDataException();
        // GetInt32 also throws when version is not an integer, so a string "1" is rejected.
        if (!root.TryGetProperty("version", out var version) || version.GetInt32() != FormatVersion)
            throw new InvalidDataException();
        if (!root.TryGetProperty("sid", out var sid) || sid.ValueKind != JsonValueKind.String)
            throw new InvalidDataException();
        // The SID text is not checked here; ConsumeCore validates it by constructing a
        // SecurityIdentifier.
        return new HandoffPayload(FormatVersion, sid.GetString() ?? throw new InvalidDataException());
    }

    /// <summary>
    /// Throws unless the ACL is protected from inheritance, owned by expectedOwner, and holds only
    /// explicit Allow rules with full control for expectedOwner, LocalSystem and Administrators,
    /// each at least once.
    /// </summary>
    internal static void ValidateSecurity(FileSystemSecurity security, SecurityIdentifier expectedOwner)
    {
        if (!security.AreAccessRulesProtected || !GetOwner(security).Equals(expectedOwner))
            throw new UnauthorizedAccessException();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var required = new[] { expectedOwner, new(WellKnownSidType.LocalSystemSid, null), administrators };
        var observed = new HashSet<SecurityIdentifier>();
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // A Deny rule, an inherited rule, a fourth identity or a rule short of full control
            // each fail; extra rights bits beyond FullControl pass this mask test.
            if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow || !required.Contains((SecurityIdentifier)rule.IdentityReference) || (rule.FileSystemRights & FileSystemRights.FullControl) != FileSystemRights.FullControl)
                throw new UnauthorizedAccessException();
            observed.Add((SecurityIdentifier)rule.IdentityReference);
        }
        // Duplicate rules for one identity are accepted, but each of the three must appear at
        // least once.
        if (required.Any(identity => !observed.Contains(identity)))
            throw new UnauthorizedAccessException();
    }

    internal static void ValidateAttemptId(string attemptId)
    {
        // Accepts 32 hex digits of either case, such as a GUID formatted without hyphens; anything
        // else throws InvalidDataException.
        if (attemptId.Length != 32 || attemptId.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException();
    }

    /// <summary>
    /// Appending the separator keeps "C:\Data" from matching "C:\Database\x"; an equal path is not
    /// a descendant, and candidate is compared as given, so callers pass full paths.
    /// </summary>
    internal static bool IsDescendant(string root, string candidate)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return candidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static void ValidateNotReparse(FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new UnauthorizedAccessException();
        }
    }

    /// <summary>
    /// Enumerates the machine's ProfileList registry entries, expands each ProfileImagePath and
    /// probes that profile's handoff folder for this attempt id; entries without a path are
    /// skipped.
    /// </summary>
    private static string[] FindCandidates(string attemptId)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var profiles = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList") ?? throw new UnauthorizedAccessException())
            foreach (var name in profiles.GetSubKeyNames())
            using (var profile = profiles.OpenSubKey(name))
            {
                if (profile?.GetValue("ProfileImagePath") is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
                {
                    continue;
                }
                string profileRoot = Environment.ExpandEnvironmentVariables(imagePath);
                string candidate = Path.Combine(profileRoot, "AppData", "Local", RootRelativePath, attemptId);
                if (Directory.Exists(candidate))
                    found.Add(Path.GetFullPath(candidate));
            }
        // Ordinal sorting gives a stable order, though ConsumeCore uses the array only when it
        // holds exactly one entry.
        return found.OrderBy(value => value, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// An existing folder is reused only if it is not a reparse point and its ACL already passes; a
    /// new folder gets the protected ACL, which is read back and validated.
    /// </summary>
    private static void CreateSecuredDirectory(string path, SecurityIdentifier user)
    {
        if (Directory.Exists(path))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
            ValidateSecurity(new DirectoryInfo(path).GetAccessControl(), user);
            return;
        }
        // Missing intermediate folders are created too, with inherited ACLs; only the final folder
        // is secured here.
        Directory.CreateDirectory(path);
        var info = new DirectoryInfo(path);
        info.SetAccessControl((DirectorySecurity)CreateSecurity(user, true));
        ValidateSecurity(info.GetAccessControl(), user);
    }

    /// <summary>
    /// Folder rules carry container and object inheritance, so children start with inherited
    /// copies; because ValidateSecurity rejects inherited rules, each file also gets its own
    /// explicit ACL.
    /// </summary>
    internal static FileSystemSecurity CreateSecurity(SecurityIdentifier user, bool directory)
    {
        FileSystemSecurity security = directory ? new DirectorySecurity() : new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(user);
        var inheritance = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
        foreach (var identity in new[] { user, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    private static SecurityIdentifier GetOwner(FileSystemSecurity security) =>
        (SecurityIdentifier)(security.GetOwner(typeof(SecurityIdentifier)) ?? throw new UnauthorizedAccessException());

    private static void ValidateUserSid(SecurityIdentifier sid)
    {
        // Refuses SIDs outside the "S-1-5-" authority and the LocalSystem, LocalService,
        // NetworkService and Administrators SIDs.
        if (!sid.Value.StartsWith("S-1-5-", StringComparison.Ordinal) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.LocalServiceSid) || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
            throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Walks from candidate up through its parents to root, refusing any existing reparse point;
    /// reaching the top of the path without meeting root also throws.
    /// </summary>
    private static void RejectReparseChain(string root, string candidate)
    {
        // Candidate must lie below root or equal it; an equal path checks just that one folder.
        if (!IsDescendant(root, candidate) && !string.Equals(Path.GetFullPath(root), Path.GetFullPath(candidate), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
        for (var current = new DirectoryInfo(Path.GetFullPath(candidate)); current is not null; current = current.Parent)
        {
            if (current.Exists) ValidateNotReparse(current.Attributes);
            if (string.Equals(current.FullName, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) return;
        }
        throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Serialized with the default property names Utc, Stage, Result, HResult and ExceptionClass,
    /// exactly the five that ParseSafeStage expects.
    /// </summary>
    private sealed record SafeStage(DateTime Utc, string Stage, int Result, int HResult, string? ExceptionClass);

    private static void WriteStage(string attemptDirectory, string stage, int result, Exception? exception, SecurityIdentifier owner)
    {
        var path = Path.Combine(attemptDirectory, StatusName);
        // Only the exception type name and HResult are recorded, never its message.
        var line = JsonSerializer.Serialize(new SafeStage(DateTime.UtcNow, stage, result, exception?.HResult ?? 0, exception?.GetType().Name)) + Environment.NewLine;
        if (!File.Exists(path))
        {
            using var created = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // Replaces the inherited rules with the protected set owned by the given owner before
            // the first line is written.
            new FileInfo(path).SetAccessControl((FileSecurity)CreateSecurity(owner, false));
            var initialBytes = Utf8NoBom.GetBytes(line);
            created.Write(initialBytes);
            return;
        }
        // Later stages append without touching the ACL set at creation.
        File.AppendAllText(path, line, Utf8NoBom);
    }

    private static void TryWriteFailure(string? directory, string stage, Exception exception, SecurityIdentifier? owner)
    {
        if (directory is null || owner is null) return;
        try
        {
            WriteStage(directory, stage, exception.HResult, exception, owner);
        }
        catch { }
    }

    /// <summary>
    /// Writes last-failure.json in the handoff root so it outlasts deletion of the attempt folder;
    /// each failure overwrites the previous one, and any error is swallowed.
    /// </summary>
    private static void TryPersistLocalFailure(string? attemptDirectory, string stage, Exception exception, SecurityIdentifier? owner)
    {
        if (attemptDirectory is null || owner is null) return;
        try
        {
            string parent = Directory.GetParent(attemptDirectory)?.FullName ?? throw new InvalidDataException();
            // The handoff root must still carry the owner's protected ACL before anything is
            // written into it.
            ValidateSecurity(new DirectoryInfo(parent).GetAccessControl(), owner);
            string path = Path.Combine(parent, "last-failure.json");
            // Both Result and HResult receive the exception's HResult here.
            var line = JsonSerializer.Serialize(new SafeStage(DateTime.UtcNow, stage, exception.HResult, exception.HResult, exception.GetType().Name));
            File.WriteAllText(path, line, Utf8NoBom);
            new FileInfo(path).SetAccessControl((FileSecurity)CreateSecurity(owner, false));
        }
        catch { }
    }

    /// <summary>
    /// Any exception, including a missing folder or an unreadable ACL, yields false instead of
    /// propagating.
    /// </summary>
    private static bool CanDeleteAttempt(string directory, SecurityIdentifier owner)
    {
        try
        {
            ValidateSecurity(new DirectoryInfo(directory).GetAccessControl(), owner);
            return true;
        }
        catch { return false; }
    }

    private static void TryDeleteAttempt(string? directory, SecurityIdentifier? owner)
    {
        if (directory is null || owner is null) return;
        try
        {
            if (CanDeleteAttempt(directory, owner))
                DeleteAttempt(directory, owner);
        }
        catch { }
    }

    /// <summary>
    /// Deletes only the payload and the status file, then removes the folder non-recursively; any
    /// other entry left behind makes it refuse instead of deleting unknown content.
    /// </summary>
    private static void DeleteAttempt(string directory, SecurityIdentifier owner)
    {
        ValidateSecurity(new DirectoryInfo(directory).GetAccessControl(), owner);
        foreach (var name in new[] { PayloadName, StatusName })
        {
            var file = Path.Combine(directory, name);
            if (File.Exists(file))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
                File.Delete(file);
            }
        }
        if (Directory.EnumerateFileSystemEntries(directory).Any()) throw new UnauthorizedAccessException();
        Directory.Delete(directory, false);
    }

    private static void CleanupStale(string root, SecurityIdentifier owner, DateTime now)
    {
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            string name = Path.GetFileName(directory);
            if (name.Length != 32 || name.Any(character => !Uri.IsHexDigit(character))) continue;
            // Only folders named like attempt ids qualify; at 12:00 UTC, a folder last written at
            // 12:00 the previous day or earlier is removed, if its ACL validates.
            if (Directory.GetLastWriteTimeUtc(directory) <= now.AddHours(-24) && CanDeleteAttempt(directory, owner))
                TryDeleteAttempt(directory, owner);
        }
    }

    /// <summary>
    /// The machine journal is diagnostic only: failing to write it never fails a handoff.
    /// </summary>
    private static void PersistSanitizedJournal(string attemptDirectory)
    {
        try
        {
            string status = Path.Combine(attemptDirectory, StatusName);
            // A missing status file or one over 4096 bytes is skipped entirely, and the journal
            // path is secured only after this check.
            if (!File.Exists(status) || new FileInfo(status).Length > 4096) return;
            string journal = SecureMachineJournal();
            foreach (var line in File.ReadLines(status, Utf8NoBom))
            {
                // A line that fails parsing stops the copy. Lines before it have already been
                // appended to the journal.
                var value = ParseSafeStage(line);
                // Each line is re-serialized from the parsed record, so only the five checked
                // fields ever reach the journal.
                File.AppendAllText(journal, JsonSerializer.Serialize(value) + Environment.NewLine, Utf8NoBom);
            }
        }
        catch { }
    }

    /// <summary>
    /// Appends one line straight to the machine journal without a status file; any failure is
    /// swallowed.
    /// </summary>
    private static void PersistFinalStage(string stage, int result, Exception? exception)
    {
        try
        {
            string journal = SecureMachineJournal();
            var line = JsonSerializer.Serialize(new SafeStage(DateTime.UtcNow, stage, result, exception?.HResult ?? 0, exception?.GetType().Name)) + Environment.NewLine;
            File.AppendAllText(journal, line, Utf8NoBom);
        }
        catch { }
    }

    /// <summary>
    /// The machine-wide journal folders are created, or reused only when they are no reparse
    /// points and carry the protected Administrators and LocalSystem ACL, so a folder a standard
    /// user pre-created, and any link planted in it, is refused instead of written through.
    /// </summary>
    private static string SecureMachineJournal()
    {
        string commonRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        string directory = Path.Combine(commonRoot, "CydaNo", "Installer");
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        RejectReparseChain(commonRoot, directory);
        // Administrators serves as the expected owner, so an existing folder must already be owned
        // by Administrators for reuse to pass.
        CreateSecuredDirectory(Path.Combine(commonRoot, "CydaNo"), administrators);
        CreateSecuredDirectory(directory, administrators);
        string journal = Path.Combine(directory, "identity-handoff.jsonl");
        // The journal file is checked for being a reparse point only; a new file gets the rules it
        // inherits from the secured folder.
        if (File.Exists(journal)) ValidateNotReparse(File.GetAttributes(journal));
        return journal;
    }

    private static SafeStage ParseSafeStage(string line)
    {
        // Lines that are empty or longer than 512 characters are refused before parsing.
        if (line.Length is <= 0 or > 512) throw new InvalidDataException();
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        // Exactly five properties; GetProperty below throws when one of the expected names is
        // missing.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 5) throw new InvalidDataException();
        var utc = root.GetProperty("Utc").GetDateTime();
        var stage = root.GetProperty("Stage").GetString() ?? throw new InvalidDataException();
        // The stage must be one of the six names this class writes; anything else stops the copy.
        if (!new[] { "ProcessStarted", "IdentityResolved", "DestinationValidated", "SidFileWritten", "HandoffValidated", "HandoffDeleted" }.Contains(stage, StringComparer.Ordinal)) throw new InvalidDataException();
        int result = root.GetProperty("Result").GetInt32();
        int hResult = root.GetProperty("HResult").GetInt32();
        string? exception = root.GetProperty("ExceptionClass").ValueKind == JsonValueKind.Null ? null : root.GetProperty("ExceptionClass").GetString();
        // Allows up to 128 ASCII letters, digits, '.', '_' and '`', enough for generic type names
        // such as List`1.
        if (exception is not null && (exception.Length > 128 || exception.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('.' or '_' or '`'))))
            throw new InvalidDataException();
        return new SafeStage(utc, stage, result, hResult, exception);
    }
}
