// Stand-in for Sage 50 2009 (v15) Sage Data Objects: the SageDataObject150 types, SDOHelper150 and
// SDOLib150 that fmMain150 and fmTest use. The shared logic is in SageDataObject.cs.
namespace SageDataObject150
{
    public class SDOEngine : SDOStub.SDOEngine { }
    public class WorkSpace : SDOStub.WorkSpace { }
    public class SalesRecord : SDOStub.SalesRecord { }
    public class StockRecord : SDOStub.StockRecord { }
    public class ControlData : SDOStub.ControlData { }
    public class SetupData : SDOStub.SetupData { }
    public class InvoicePost : SDOStub.InvoicePost<InvoiceType> { }
    public class InvoiceItem : SDOStub.Record { }
    public class TransactionPost : SDOStub.TransactionPost { }
    public class SplitData : SDOStub.Record { }
    public enum InvoiceType { sdoProductInvoice }
}

namespace SDOHelper150
{
    public class SDOHelper : SDOStub.SDOHelper { }
}

namespace SDOLib150
{
}
