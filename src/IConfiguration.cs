using System.IO;

namespace NemesisCore
{
  /// <summary>
  /// IConfiguration interface
  /// </summary>
  public interface IConfiguration
  {
    /// <summary>
    /// SaveConfiguration function
    /// </summary>
    /// <param name="streamWriter">streamWriter reperesent text Writer while storing file</param>
    void SaveConfiguration(TextWriter streamWriter);

    /// <summary>
    /// LoadConfiguration function
    /// </summary>
    /// <param name="streamReader">streamReader reperesent text reader while loading file</param>
    void LoadConfiguration(TextReader streamReader);
  }
}
