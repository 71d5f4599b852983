// Stands in for the Google Drive v3 API: the `q` search language of files.list, in the forms that
// GoogleDriveStorageProvider builds: terms joined by `and`, each `'ID' in parents`, `name = 'x'`,
// `mimeType = 'x'` / `mimeType != 'x'` or `trashed = true|false`; strings in single quotes with
// backslash escapes (\' and \\).
namespace GoogleDriveServer;

public static class DriveQuery
{
    /// <summary>Parses q into one test per term; all must hold. Throws FormatException on anything else.</summary>
    public static Func<DriveItem, bool> Parse(string? q)
    {
        var tests = new List<Func<DriveItem, bool>>();
        var toks = Tokenize(q ?? "");
        int i = 0;
        while (i < toks.Count)
        {
            if (tests.Count > 0)
            {
                if (!toks[i].Equals("and", StringComparison.OrdinalIgnoreCase)) throw Bad("expected 'and' at '" + toks[i] + "'");
                i++;
            }
            tests.Add(Term(toks, ref i));
        }
        return item => tests.All(t => t(item));
    }

    private static Func<DriveItem, bool> Term(List<string> toks, ref int i)
    {
        string Next(ref int j) => j < toks.Count ? toks[j++] : throw Bad("query ends early");
        var first = Next(ref i);
        var op = Next(ref i);
        if (first.StartsWith('\'') && op == "in")
        {
            if (Next(ref i) != "parents") throw Bad("only 'in parents' is supported");
            var parent = first[1..];
            return item => item.Parents.Contains(parent);
        }
        if (op != "=" && op != "!=") throw Bad("unsupported operator '" + op + "'");
        var value = Next(ref i);
        Func<DriveItem, bool> eq = first switch
        {
            "name" => Str(value, v => item => item.Name == v),
            "mimeType" => Str(value, v => item => item.MimeType == v),
            "trashed" => value is "true" or "false" ? item => item.Trashed == (value == "true") : throw Bad("trashed takes true or false"),
            _ => throw Bad("unsupported field '" + first + "'"),
        };
        return op == "=" ? eq : item => !eq(item);
    }

    private static Func<DriveItem, bool> Str(string token, Func<string, Func<DriveItem, bool>> make)
        => token.StartsWith('\'') ? make(token[1..]) : throw Bad("expected a quoted string at '" + token + "'");

    /// <summary>Words, operators, and quoted strings (kept with a leading ' and unescaped).</summary>
    private static List<string> Tokenize(string q)
    {
        var toks = new List<string>();
        for (int i = 0; i < q.Length;)
        {
            char c = q[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'')
            {
                var sb = new System.Text.StringBuilder("'");
                for (i++; ; i++)
                {
                    if (i >= q.Length) throw Bad("unterminated string");
                    if (q[i] == '\\' && i + 1 < q.Length) { sb.Append(q[++i]); continue; }
                    if (q[i] == '\'') { i++; break; }
                    sb.Append(q[i]);
                }
                toks.Add(sb.ToString());
            }
            else if (c == '=') { toks.Add("="); i++; }
            else if (c == '!' && i + 1 < q.Length && q[i + 1] == '=') { toks.Add("!="); i += 2; }
            else
            {
                int s = i;
                while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] == '_')) i++;
                if (i == s) throw Bad("unexpected '" + c + "'");
                toks.Add(q[s..i]);
            }
        }
        return toks;
    }

    private static FormatException Bad(string why) => new("Invalid Value: q (" + why + ")");
}
