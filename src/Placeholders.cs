// TEMPORARY: names that helpers replace with real files; delete each as its real file lands.
namespace BeldeLix.Console.Comm { public partial class SolutionHelper { public enum ErrorLevel { OK } } }
namespace BeldeLix.Console.AdxComponents { public partial class CAdxInstall { } public partial class CAdxSolutionList { } }
namespace BeldeLix.Console.ModulesCommons { public partial class ModuleCtrl { } }
namespace BeldeLix.Console.Comm.Client { public partial class AdxAdmFileHelper { } }
