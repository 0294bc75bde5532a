/*
 * Records describing catalog assets, with text attributes and numeric metrics, and asset
 * selections built from column-and-values terms; All has no terms.
 */
using System.Globalization;namespace MimeNo.Bratedor;
public sealed record CatalogAsset(string Id,string Label,Dictionary<string,string> Attributes,Dictionary<string,double> Metrics);
public sealed record SelectionTerm(string Column, string[] Values);
public sealed record AssetSelection(SelectionTerm[] Terms){public static AssetSelection All=>new([]);public static AssetSelection In(string column,params string[] values)=>new([new SelectionTerm(column,values)]);}
