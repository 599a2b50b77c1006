// Stand-in for the Oracle server's SQL dialect: rewrites the Oracle-only forms that no PostgreSQL object
// can take (SYSDATE, seq.NEXTVAL, LISTAGG, DECODE, UPDATE/INSERT aliases, DELETE without FROM,
// unaliased subqueries) and turns :name placeholders into $n. Literals and comments are never touched.
using System;
using System.Collections.Generic;
using System.Text;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Oracle SQL → PostgreSQL SQL（基于简单的词法分析）
    /// </summary>
    internal static class OracleSql
    {
        /// <summary>子查询后面表示“没有别名”的关键字</summary>
        private static readonly HashSet<string> ClauseWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "INTERSECT", "EXCEPT", "MINUS", "JOIN", "INNER", "LEFT",
            "RIGHT", "FULL", "CROSS", "NATURAL", "ON", "USING", "LIMIT", "OFFSET", "FETCH", "FOR", "WINDOW", "CONNECT", "START"
        };

        /// <summary>
        /// 词：Kind 为 'w' 标识符/关键字，'s' 字符串，'q' 带引号的标识符，' ' 空白，'o' 其他，'(' 括号组（Items）
        /// </summary>
        private sealed class Tok
        {
            public char Kind;
            public string Text;
            public List<Tok> Items;
        }

        /// <summary>
        /// 翻译 SQL；names 按 $n 的顺序收到占位符名（byName 时同名只占一个 $n）
        /// </summary>
        internal static string Translate(string sql, List<string> names, bool byName)
        {
            int pos = 0;
            int aliasNo = 0;
            List<Tok> toks = Rewrite(Parse(sql ?? string.Empty, ref pos, names, byName, false), ref aliasNo);
            RewriteStatement(toks);
            return Emit(toks);
        }

        /// <summary>
        /// 词法分析；注释变成空白，占位符变成 $n
        /// </summary>
        private static List<Tok> Parse(string s, ref int i, List<string> names, bool byName, bool nested)
        {
            List<Tok> list = new List<Tok>();
            while (i < s.Length)
            {
                char c = s[i];
                char c1 = i + 1 < s.Length ? s[i + 1] : '\0';
                int start = i;
                char kind = 'o';
                if (c == '(')
                {
                    i++;
                    list.Add(new Tok { Kind = '(', Items = Parse(s, ref i, names, byName, true) });
                    continue;
                }
                if (c == ')' && nested)
                {
                    i++;
                    return list;
                }
                if (char.IsWhiteSpace(c) || (c == '-' && c1 == '-') || (c == '/' && c1 == '*'))
                {
                    int end = c == '-' ? s.IndexOf('\n', i) : c == '/' ? s.IndexOf("*/", i + 2, StringComparison.Ordinal) : i + 1;
                    i = end < 0 ? s.Length : c == '/' ? end + 2 : end;
                    list.Add(new Tok { Kind = ' ', Text = char.IsWhiteSpace(c) ? s.Substring(start, i - start) : " " });
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    for (i++; i < s.Length; i++)
                    {
                        if (s[i] == c && (i + 1 >= s.Length || s[i + 1] != c))
                        {
                            break;
                        }
                        if (s[i] == c)
                        {
                            i++;
                        }
                    }
                    i = Math.Min(i + 1, s.Length);
                    kind = c == '\'' ? 's' : 'q';
                }
                else if (c == ':' && c1 == ':')
                {
                    i += 2;
                }
                else if (c == ':' && IsWordChar(c1))
                {
                    for (i++; i < s.Length && IsWordChar(s[i]); i++)
                    {
                    }
                    string name = s.Substring(start + 1, i - start - 1);
                    int idx = byName ? names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) : -1;
                    if (idx < 0)
                    {
                        names.Add(name);
                        idx = names.Count - 1;
                    }
                    list.Add(Raw("$" + (idx + 1)));
                    continue;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    for (i++; i < s.Length && IsWordChar(s[i]); i++)
                    {
                    }
                    kind = 'w';
                }
                else if (char.IsDigit(c))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++)
                    {
                    }
                }
                else
                {
                    i++;
                }
                list.Add(new Tok { Kind = kind, Text = s.Substring(start, i - start) });
            }
            return list;
        }

        /// <summary>
        /// 表达式级改写（先改写括号内，再改写本层）
        /// </summary>
        private static List<Tok> Rewrite(List<Tok> list, ref int aliasNo)
        {
            foreach (Tok t in list)
            {
                if (t.Kind == '(')
                {
                    t.Items = Rewrite(t.Items, ref aliasNo);
                }
            }
            List<Tok> res = new List<Tok>();
            for (int i = 0; i < list.Count; i++)
            {
                Tok t = list[i];
                int n1 = Next(list, i);
                Tok next = At(list, n1);
                Tok prev = At(res, Prev(res, res.Count));
                bool afterDot = prev != null && prev.Text == ".";
                bool call = next != null && next.Kind == '(';
                if (Is(t, "DECODE") && call && !afterDot)
                {
                    // DECODE(e, s1, r1, ..., [d]) → CASE WHEN (e) IS NOT DISTINCT FROM (s1) THEN (r1) ... ELSE (d) END
                    List<List<Tok>> a = Split(next.Items);
                    // The first DECODE argument is emitted again in every WHEN branch, so the
                    // expression can be evaluated once per search value; Oracle evaluates the
                    // DECODE expression only once. With DECODE(f(), 1, 'a', 2, 'b'), f() appears
                    // twice in the CASE.
                    StringBuilder sb = new StringBuilder("CASE");
                    for (int k = 1; k + 1 < a.Count; k += 2)
                    {
                        sb.Append(" WHEN (").Append(Emit(a[0])).Append(") IS NOT DISTINCT FROM (").Append(Emit(a[k]))
                            .Append(") THEN (").Append(Emit(a[k + 1])).Append(")");
                    }
                    if (a.Count % 2 == 0)
                    {
                        sb.Append(" ELSE (").Append(Emit(a[a.Count - 1])).Append(")");
                    }
                    res.Add(Raw(sb.Append(" END").ToString()));
                    i = n1;
                    continue;
                }
                if (Is(t, "LISTAGG") && call)
                {
                    // LISTAGG(x, sep) WITHIN GROUP (ORDER BY y) → string_agg((x)::text, sep ORDER BY y)
                    int n2 = Next(list, n1);
                    int n3 = Next(list, n2);
                    int n4 = Next(list, n3);
                    if (Is(At(list, n2), "WITHIN") && Is(At(list, n3), "GROUP") && At(list, n4) != null && list[n4].Kind == '(')
                    {
                        List<List<Tok>> a = Split(next.Items);
                        string sep = a.Count > 1 ? Emit(a[1]) : "''";
                        res.Add(Raw("string_agg((" + Emit(a[0]) + ")::text, " + sep + " " + Emit(list[n4].Items) + ")"));
                        i = n4;
                        continue;
                    }
                }
                if (Is(t, "SYSDATE") && !call && !afterDot)
                {
                    res.Add(Raw("oracompat.sysdate()"));
                    continue;
                }
                if (Is(t, "NEXTVAL") && afterDot)
                {
                    // seq.NEXTVAL → nextval('seq')
                    int seq = Prev(res, Prev(res, res.Count));
                    if (seq >= 0 && res[seq].Kind == 'w')
                    {
                        string name = res[seq].Text;
                        res.RemoveRange(seq, res.Count - seq);
                        res.Add(Raw("nextval('" + name + "')"));
                        continue;
                    }
                }
                res.Add(t);
                // An alias is added only when the subquery directly follows FROM or JOIN; a
                // subquery after a comma in an old-style FROM list (FROM a, (SELECT ...)) gets
                // none, though the Oracle server accepts it unaliased there too.
                if (t.Kind == '(' && (Is(prev, "FROM") || Is(prev, "JOIN")) && (Is(At(t.Items, First(t.Items)), "SELECT") || Is(At(t.Items, First(t.Items)), "WITH"))
                    && (next == null || (next.Kind != 'w' && next.Kind != 'q') || ClauseWords.Contains(next.Text)))
                {
                    // 子查询没有别名：PostgreSQL 15 必须有
                    aliasNo++;
                    res.Add(Raw(" AS sq" + aliasNo));
                }
            }
            return res;
        }

        /// <summary>
        /// 语句级改写：DELETE t → DELETE FROM t；INSERT INTO t a ( → INSERT INTO t AS a (；UPDATE t a SET a.c → SET c
        /// </summary>
        private static void RewriteStatement(List<Tok> l)
        {
            int i = First(l);
            int j = Next(l, i);
            if (Is(At(l, i), "DELETE") && At(l, j) != null && !Is(l[j], "FROM"))
            {
                l.Insert(j, Raw("FROM "));
            }
            else if (Is(At(l, i), "INSERT") && Is(At(l, j), "INTO"))
            {
                int a = SkipName(l, Next(l, j));
                Tok paren = At(l, Next(l, a));
                if (At(l, a) != null && l[a].Kind == 'w' && paren != null && paren.Kind == '('
                    && !Is(l[a], "VALUES") && !Is(l[a], "SELECT") && !Is(l[a], "AS") && !Is(l[a], "DEFAULT"))
                {
                    l.Insert(a, Raw("AS "));
                }
            }
            else if (Is(At(l, i), "UPDATE"))
            {
                int a = SkipName(l, j);
                if (Is(At(l, a), "AS"))
                {
                    a = Next(l, a);
                }
                int k = Next(l, a);
                if (At(l, a) == null || l[a].Kind != 'w' || Is(l[a], "SET") || !Is(At(l, k), "SET"))
                {
                    return;
                }
                string alias = l[a].Text;
                bool target = true;
                for (k = Next(l, k); k >= 0; k = Next(l, k))
                {
                    if (Is(l[k], "WHERE") || Is(l[k], "FROM") || Is(l[k], "RETURNING"))
                    {
                        break;
                    }
                    int dot = Next(l, k);
                    if (target && Is(l[k], alias) && At(l, dot) != null && l[dot].Text == "." && At(l, Next(l, dot)) != null)
                    {
                        l.RemoveRange(k, Next(l, dot) - k);
                    }
                    target = l[k].Text == ",";
                }
            }
        }

        /// <summary>跳过 name(.name)*，返回其后的第一个有效词</summary>
        private static int SkipName(List<Tok> l, int i)
        {
            if (At(l, i) == null)
            {
                return -1;
            }
            int j = Next(l, i);
            while (At(l, j) != null && l[j].Text == ".")
            {
                j = Next(l, Next(l, j));
            }
            return j;
        }

        /// <summary>按本层的逗号切分参数</summary>
        private static List<List<Tok>> Split(List<Tok> items)
        {
            List<List<Tok>> args = new List<List<Tok>> { new List<Tok>() };
            foreach (Tok t in items)
            {
                if (t.Kind == 'o' && t.Text == ",")
                {
                    args.Add(new List<Tok>());
                }
                else
                {
                    args[args.Count - 1].Add(t);
                }
            }
            return args;
        }

        /// <summary>拼回 SQL 文本</summary>
        private static string Emit(List<Tok> l)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Tok t in l)
            {
                if (t.Kind == '(')
                {
                    sb.Append('(').Append(Emit(t.Items)).Append(')');
                }
                else
                {
                    sb.Append(t.Text);
                }
            }
            return sb.ToString();
        }

        /// <summary>i 之后的第一个非空白词的下标（i 或结果无效时为 -1）</summary>
        private static int Next(List<Tok> l, int i)
        {
            return i < 0 ? -1 : First(l, i + 1);
        }

        /// <summary>从 i 起第一个非空白词的下标（无则 -1）</summary>
        private static int First(List<Tok> l, int i = 0)
        {
            for (; i < l.Count; i++)
            {
                if (l[i].Kind != ' ')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>i 之前的第一个非空白词的下标（无则 -1）</summary>
        private static int Prev(List<Tok> l, int i)
        {
            for (i--; i >= 0; i--)
            {
                if (l[i].Kind != ' ')
                {
                    return i;
                }
            }
            return -1;
        }

        private static Tok At(List<Tok> l, int i)
        {
            return i >= 0 && i < l.Count ? l[i] : null;
        }

        private static bool Is(Tok t, string word)
        {
            return t != null && t.Kind == 'w' && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
        }

        private static Tok Raw(string text)
        {
            return new Tok { Kind = 'o', Text = text };
        }
    }
}
