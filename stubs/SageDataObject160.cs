// Stand-in for Sage 50 2010 (v16) Sage Data Objects: the SageDataObject160 types, SDOHelper160 and
// SDOLib160 that fmMain160 and fmTest use. The shared logic is in SageDataObject.cs.
namespace SageDataObject160
{
    public class SDOEngine : SDOStub.SDOEngine { }
    public class SDOEngineClass : SDOEngine { }
    public class WorkSpace : SDOStub.WorkSpace { }
    public class SalesRecord : SDOStub.SalesRecord { }
    public class StockRecord : SDOStub.StockRecord { }
    public class ControlData : SDOStub.ControlData { }
    public class SetupData : SDOStub.SetupData { }
    public class InvoicePost : SDOStub.InvoicePost<InvoiceType> { }
    public class InvoiceItem : SDOStub.Record { }
    public class TransactionPost : SDOStub.TransactionPost { }
    public class SplitData : SDOStub.Record { }
    public enum InvoiceType { }
    public enum LedgerType { sdoLedgerInvoice }
}

namespace SDOHelper160
{
    public class SDOHelper : SDOStub.SDOHelper { }
}

namespace SDOLib160
{
}
