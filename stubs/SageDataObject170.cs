// Stand-in for Sage 50 2011 (v17) Sage Data Objects: the SageDataObject170 types, SDOHelper170 and
// SDOLib170 that fmMain170 and fmTest use. The shared logic is in SageDataObject.cs.
namespace SageDataObject170
{
    public interface IWorkspaces { object Add(string szName); }
    public interface ISDOError { string Text { get; } }
    public class Workspaces : SDOStub.Workspaces, IWorkspaces { }
    public class SDOError : SDOStub.SDOError, ISDOError { }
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
    public enum InvoiceType { sdoIV }
}

namespace SDOHelper170
{
    public class SDOHelper : SDOStub.SDOHelper { }
}

namespace SDOLib170
{
}
