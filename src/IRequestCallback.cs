namespace NemesisCore
{
  /// <summary>
  /// IRequestCallback interface
  /// </summary>
  public interface IRequestCallback
  {
    /// <summary>
    /// NotifyRequest function
    /// </summary>
    /// <param name="data">data parameter reperesentdata of callback</param>
    void NotifyRequest(CallbackData data);
    /// <summary>
    /// Called with no data, unlike NotifyRequest.
    /// </summary>
    void NotifySwitch();
  }
}
