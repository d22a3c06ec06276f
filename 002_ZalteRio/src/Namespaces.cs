// Namespaces the first-commit files name in a using directive but that hold nothing of their
// own: everything those files use lives in ZalteRio (or SolsaTec.Devices), which they already
// see. Declaring each one empty makes the using valid. No type is declared in
// SolsaTec.Devices.Hal.Drawer or .Printer, so ZalteRio.Drawer stays the only Drawer there.
// ZalteRio.Devices is also where BridgeDevice and BridgePoll are declared (HrForm.cs names them
// as ZalteRio.Devices.BridgeDevice/BridgePoll).
namespace BytesGlue.POS.Core.Data { }
namespace ValnoLix.Pos { }
namespace ValnoLix.POS.Core { }
namespace POS.Core.Db { }
namespace POS.Core.Money { }
namespace ZalteRio.Properties { }
namespace ZalteRio.Devices { }
namespace ZalteRio.Hr.Ports { }
namespace SolsaTec.Devices.Hal.Drawer { }
namespace SolsaTec.Devices.Hal.Printer { }
