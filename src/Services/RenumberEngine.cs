/*
 * Proposes new sheet numbers by giving each selected row the prefix plus a zero-padded counter, in
 * order of current number.
 */
using RUM.Models;

namespace BeldeVel.Services;

public static class RenumberEngine
{
    public static void ProposeSimplePrefix(List<SheetRow> rows, string prefix, int start, int pad)
    {
        prefix = (prefix ?? "").Trim();
        var sel = rows.Where(r => r.Selected).OrderBy(r => r.CurrentNumber).ToList();
        int n = start;

        foreach (var r in sel)
        {
            // PadLeft only widens: prefix A, start 7 and pad 3 give A007, A008; a counter of 1234
            // stays 1234.
            r.ProposedNumber = prefix + n.ToString().PadLeft(pad, '0');
            n++;
        }
    }
}
