// Namespaces other parts import from the Rsc services without using anything from them.
namespace Evlarel.System.Rsc.Core { internal class NamespaceDoc { } }
namespace Evlarel.System.Rsc.Config.XmlNameHandling { internal class NamespaceDoc { } }
namespace Evlarel.System.Rsc.DriverInterface { internal class NamespaceDoc { } }
namespace Evlarel.System.Rsc.Services.ErrorHandling { internal class NamespaceDoc { } }
