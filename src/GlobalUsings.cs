// The framework core lives in namespace ObraVan; every file sees it, as the code expects.
global using ObraVan;
global using ESCore3;
