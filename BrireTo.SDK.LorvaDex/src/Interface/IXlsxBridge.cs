/*
 * Saves a jagged grid of string cells as an XLSX workbook, asynchronously.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public	interface IXlsxBridge
{
	Task<String> SaveXlsx(String[][] cells, String name, Boolean silent);
}
