using System;
using System.Collections.Generic;
using ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// The kiosk's upload cycle calls RetryBatchTrans with the stored batch entries.
    /// </summary>
    public static class DataUploader
    {
        public static Action<IEnumerable<CCBatchTrans>> RetryBatchTrans { get; set; }
    }
}
