using System;

namespace Valdeto.Mig.WCFLibrary
{
    /// <summary>
    /// Запись журнала клиента (события, лог, сообщения, SQL, ошибки).
    /// </summary>
    [Serializable]
    public class DateInfo
    {
    }
}
