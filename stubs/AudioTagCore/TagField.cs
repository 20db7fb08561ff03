// Stand-in for AudioTagCore, which no package registry serves: only what LevelPoise calls.
namespace AudioTagCore.Models;

/// <summary>One tag field, named by its id.</summary>
public sealed record TagField(string Id);
