/// <summary>
/// Holds the module name LOGI as a compile-time string constant.
/// </summary>
internal struct Defines
{
  public const string ModuleName = "LOGI";
}
