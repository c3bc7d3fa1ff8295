namespace SoldeRio;

/// <summary>A device in the audio combo boxes; index -1 is the Windows default device.</summary>
internal sealed record AudioDeviceOption(int Index, string Name);
