// The module uses the launcher's Converts by name.
global using Converts = QuaviTec.Converts;
