/*
 * Plain data classes with no behaviour: QrRequest holds a single Detail string, and QrResponse
 * holds an operation code, its description and a list of Result rows.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.IdramPlugin
{
    public class QrRequest
    {
        public string Detail { get; set; }
    }

    public class QrResponse
    {
        public List<Result> Result { get; set; }
        public int OpCode { get; set; }
        public string OpDesc { get; set; }
    }

    /// <summary>
    /// Every field is a string, the ones named for dates and amounts included, so any parsing is
    /// left to whatever reads them.
    /// </summary>
    public class Result
    {
        public string TRANSACTION_ID { get; set; } 
        public string TR_DATE { get; set; } 
        public string SRC_STATUS { get; set; } 
        public string COR_ACCOUNT_ID { get; set; } 
        public string REF_NUM { get; set; } 
        public string DEBIT { get; set; } 
        public string CREDIT { get; set; } 
        public string COMM { get; set; } 
        public string OPERATION_NAME { get; set; } 
        public string COR_ACCOUNT_NAME { get; set; } 
        public string MEMBER_CODE { get; set; } 
    }
}
