/*
 * Turns a semicolon-separated filter string into one predicate over Bond. A regex splits each
 * clause into a field, an operator and pipe-separated values. The field is typed from the
 * PortfolioInput when one is given, otherwise from the Schema field sets, and compiled into a
 * closure. A bond passes only if every clause holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MimeNo.Optimiser;

public static class BondFilter
{
    /// <summary>
    /// Empty or blank text yields no clauses, so the predicate accepts every bond. Bad clauses
    /// throw here, not when the predicate runs.
    /// </summary>
    public static Func<Bond,bool> Parse(string text, PortfolioInput? input=null)
    {
        var clauses=new List<Func<Bond,bool>>();
        foreach(var raw in text.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
        {
            // The operator alternation tries >= and <= before > and <, so RATING_SCORE<=10 splits
            // into RATING_SCORE, <= and 10 instead of leaving = in the value.
            var m=Regex.Match(raw,@"^(\[[^\]]+\]|[A-Za-z_][A-Za-z_0-9]*)\s*(>=|<=|!=|=|>|<)\s*(.+)$");
            if(!m.Success) throw new InvalidDataException($"Invalid filter clause '{raw}'. Example: CNTRY_OF_RISK=GB|US;RATING_SCORE<=10.");
            // Brackets admit names that are not plain identifiers, and uppercasing makes field
            // lookup ignore case.
            var field=m.Groups[1].Value.Trim('[',']').Trim().ToUpperInvariant();
            var op=m.Groups[2].Value;
            var values=m.Groups[3].Value.Split('|',StringSplitOptions.TrimEntries);
            // A null from FieldType falls back to the schema sets, and boolean schema fields are
            // typed as NUMBER.
            var type=input?.FieldType(field) ?? (Schema.TextFields.Contains(field)?"TEXT":Schema.DateFields.Contains(field)?"DATE":(Schema.NumericFields.Contains(field)||Schema.BoolFields.Contains(field))?"NUMBER":null);
            switch(type)
            {
                case "TEXT":
                    if(op is not ("="or"!="))throw new InvalidDataException($"Text filter {field} supports = and != only.");
                    clauses.Add(b=>op=="="?values.Contains(b.T(field),StringComparer.OrdinalIgnoreCase):!values.Contains(b.T(field),StringComparer.OrdinalIgnoreCase));
                    break;
                case "DATE":
                    var dates=values.Select(v=>DateTime.ParseExact(v,"yyyy-MM-dd",CultureInfo.InvariantCulture)).ToArray();
                    if(dates.Length>1&&op is not ("="or"!="))throw new InvalidDataException("Only = and != support alternatives.");
                    // Ordering operators use only the first date and compare ticks.
                    clauses.Add(b=>op=="="?dates.Contains(b.D(field)):op=="!="?!dates.Contains(b.D(field)):Compare(b.D(field).Ticks,dates[0].Ticks,op));
                    break;
                case "NUMBER": case "BOOLEAN":
                    // TRUE and FALSE map to 1 and 0, so FLAG=true matches a value of 1.
                    var nums=values.Select(v=>v.Equals("TRUE",StringComparison.OrdinalIgnoreCase)?1.0:v.Equals("FALSE",StringComparison.OrdinalIgnoreCase)?0.0:double.Parse(v,CultureInfo.InvariantCulture)).ToArray();
                    if(nums.Any(v=>!double.IsFinite(v)))throw new InvalidDataException("Filter numbers must be finite.");
                    if(nums.Length>1&&op is not ("="or"!="))throw new InvalidDataException("Only = and != support alternatives.");
                    clauses.Add(b=>op=="="?nums.Contains(b.N(field)):op=="!="?!nums.Contains(b.N(field)):Compare(b.N(field),nums[0],op));
                    break;
                default: throw new InvalidDataException($"Unknown filter field {field}.");
            }
        }
        return b=>clauses.All(c=>c(b));
    }
    private static bool Compare(double a,double b,string op)=>op switch{">="=> a>=b,"<="=> a<=b,">"=> a>b,"<"=> a<b,_=>false};
}
