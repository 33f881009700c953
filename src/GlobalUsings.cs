// The framework core lives in namespace ObraVan; every file sees it, as the code expects.
global using ObraVan;
// Namespaces whose types files use without importing them (BOItem stays ObraVan's: ESBasicClass is not imported).
global using ESCore3;
global using ES;
global using ESCore;
global using CoreDS3;
global using ESCore.RepoInstance;
global using ES_Kernel_Complex3;
global using ESCore.BO;
global using ES.CESRule3;
global using ESSchema;
global using united;
global using ES.Core;
global using ESDAL;
global using ClassLibraryESRule;
global using ezCORE3;
global using CLES;
global using ESCore.Entity;
global using ESFramework.Rule;
global using BOCore;
global using ESRule;
global using ESNfs;
global using ESBasic.ObjectManagement.Data;
global using CLDBConfigSys;
global using Establish.Portal.DataAccess;
global using ESPlus.Application.HomeInfo;
global using ESFT;
