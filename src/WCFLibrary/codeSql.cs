namespace Valdeto.Mig.WCFLibrary
{
    /// <summary>
    /// Тип SQL-параметра.
    /// </summary>
    public enum codeSql
    {
    }
}
