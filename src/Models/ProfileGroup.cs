using System.ComponentModel;

namespace WebPilot.Models;

public sealed class ProfileGroup(string category, IEnumerable<Profile> profiles)
{
    public string Category { get; } = category;
    public List<Profile> Profiles { get; } = profiles.ToList();

    public string ProfilesWithSharedDataText
        => Profiles.Any(profile => profile.HasSharedData)
            ? $"Profils avec données partagées : {string.Join(", ", GetProfilesWithSharedData())}"
            : string.Empty;

    private IEnumerable<string> GetProfilesWithSharedData()
    {
        var sharedProfiles = Profiles
            .Where(profile => profile.HasSharedData)
            .ToList();

        if (sharedProfiles.Count <= 3)
        {
            return sharedProfiles.Select(profile => profile.Name);
        }

        return sharedProfiles
            .Take(3)
            .Select(profile => profile.Name)
            .Append($"et {sharedProfiles.Count - 3} autre(s)");
    }
}
