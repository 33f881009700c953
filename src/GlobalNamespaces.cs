// The namespaces the code imports, declared here too so that an import stays valid while the files
// that declare their types are not yet in the build.
namespace ESCore3 { }
namespace ES { }
namespace ESCore { }
namespace CoreDS3 { }
namespace ESCore.RepoInstance { }
namespace ES_Kernel_Complex3 { }
namespace ESCore.BO { }
namespace ES.CESRule3 { }
namespace ESSchema { }
namespace united { }
namespace ES.Core { }
namespace ESDAL { }
namespace ClassLibraryESRule { }
namespace ezCORE3 { }
namespace CLES { }
namespace ESCore.Entity { }
namespace ESFramework.Rule { }
namespace BOCore { }
namespace ESRule { }
namespace ESNfs { }
namespace ESBasic.ObjectManagement.Data { }
namespace CLDBConfigSys { }
namespace Establish.Portal.DataAccess { }
namespace ESPlus.Application.HomeInfo { }
namespace ESFT { }
