namespace CydeLix.Engines.Tuning;

/// <summary>Rule-based shader/cache diagnostic category.</summary>
public enum ShaderVendor { Nvidia, Amd, Intel, Steam, Directx, Unreal, Other }
