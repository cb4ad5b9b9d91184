/*
 * Keeps one company's co-payment entities and per-workstation settings in a single JSON file
 * protected with DPAPI for the current Windows user. Each change reads and decrypts the whole
 * file, edits it in memory and writes it back in full. Entities are keyed by EntityId and stations
 * by machine name, so each workstation reads and writes only its own station entry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.PosMini.Core;

namespace Zenvitor.PosMini.Infrastructure;

/// <summary>
/// A company's co-payment entities and each workstation's allowed entities and provider
/// credentials, in one local file encrypted for the Windows user (DPAPI), as it holds API keys.
/// </summary>
public sealed class EncryptedParticipationConfigurationStore(int companyId, string root) : IParticipationConfigurationStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing these bytes makes existing
    /// files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Zenvitor.Comparticipacao");
    /// <summary>
    /// For company 7 the file is root/empresa-7/comparticipacoes.dat.
    /// </summary>
    private readonly string _path = Path.Combine(root, $"empresa-{companyId}", "comparticipacoes.dat");

    public IReadOnlyList<ParticipationEntityProfile> ReadEntities() =>
        Read().Entities.OrderBy(entity => entity.EntityName, StringComparer.CurrentCultureIgnoreCase).ToList();

    public void SaveEntity(ParticipationEntityProfile profile)
    {
        profile.Validate();
        Content content = Read();
        // Removing before adding turns the save into an upsert that replaces a profile with the
        // same id. Its position in the list does not matter, because ReadEntities sorts by name.
        content.Entities.RemoveAll(entity => entity.EntityId == profile.EntityId);
        content.Entities.Add(profile);
        Write(content);
    }

    public void SaveEntities(IReadOnlyList<ParticipationEntityProfile> profiles)
    {
        // Every profile is validated before the file is read, so one invalid profile leaves the
        // file untouched.
        foreach (ParticipationEntityProfile profile in profiles) profile.Validate();
        Content content = Read();
        // Entities that are not in profiles are dropped, and stations are kept.
        content.Entities = [.. profiles];
        Write(content);
    }

    public void RemoveEntity(int entityId)
    {
        Content content = Read();
        // An unknown id removes nothing, but the file is still written and is created if missing.
        content.Entities.RemoveAll(entity => entity.EntityId == entityId);
        Write(content);
    }

    /// <summary>This workstation's configuration, empty (allowing no entity) until saved.</summary>
    public ParticipationStationConfiguration ReadStation() =>
        Read().Stations.TryGetValue(Environment.MachineName, out var station) ? station : new() { Workstation = Environment.MachineName };

    public void SaveStation(ParticipationStationConfiguration configuration)
    {
        // The workstation is forced to the machine name, so it matches the dictionary key.
        configuration.Workstation = Environment.MachineName;
        Content content = Read();
        content.Stations[Environment.MachineName] = configuration;
        Write(content);
    }

    /// <summary>
    /// A missing file reads as empty content, and reading never creates the file.
    /// </summary>
    private Content Read() => File.Exists(_path)
        ? JsonSerializer.Deserialize<Content>(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser))!
        : new();

    private void Write(Content content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(content), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// The property names become the JSON keys, so renaming them leaves existing files unreadable.
    /// </summary>
    private sealed class Content
    {
        public List<ParticipationEntityProfile> Entities { get; set; } = [];
        public Dictionary<string, ParticipationStationConfiguration> Stations { get; set; } = [];
    }
}
