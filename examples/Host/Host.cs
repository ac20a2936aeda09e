// The COM host's part, played as a point-of-sale program plays it: creates the object by its ProgId
// (the first argument) and makes late-bound calls, one a line of standard input, printing each result.
//   Name arg ...           a call; strings quoted, numbers (a fraction is a decimal, with d after it
//                          a double), true/false, null, [a, b] for an array
//   Name = value           a property set
//   Part.Name arg ...      a call on what Part returns
//   $n                     the n-th value a call gave back in an array argument in place of a null
//                          (out parameters), counted from 1 over the run; printed after the result
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;

static class Host
{
	static readonly Regex token = new Regex(@"""(?:[^""\\]|\\.)*""|\[[^\]]*\]|[^\s,\[\]]+");
	static readonly List<object> given = new List<object>();

	static void Main(string[] args)
	{
		// Loads the library, so that CreateObject finds the classes by their ProgIds.
		typeof(Brivato.M301ManagerApplication).Assembly.GetTypes();
		var app = Interaction.CreateObject(args[0]);
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			if (line == "" || line.StartsWith("#"))
				continue;
			try
			{
				Console.WriteLine(show(run(app, line)));
			}
			catch (Exception e)
			{
				while (e.InnerException != null)
					e = e.InnerException;
				Console.WriteLine("! {0}: {1}", e.GetType().Name, e.Message);
			}
		}
	}

	static object run(object app, string line)
	{
		var m = Regex.Match(line, @"^([^\s=]+)\s*(=)?\s*(.*)$");
		var path = m.Groups[1].Value.Split('.');
		var target = path.Take(path.Length - 1).Aggregate(app, (o, name) => call(o, name, CallType.Get));
		var name = path.Last();
		var args = token.Matches(m.Groups[3].Value).Cast<Match>().Select(t => value(t.Value)).ToArray();
		if (m.Groups[2].Success)
		{
			call(target, name, CallType.Let, args);
			return args[0];
		}
		var nulls = args.OfType<object[]>().Select(a => a.Select(v => v == null).ToArray()).ToArray();
		var result = call(target, name, CallType.Method, args);
		var back = args.OfType<object[]>().SelectMany((a, i) => a.Where((v, j) => nulls[i][j] && v != null)).ToArray();
		given.AddRange(back);
		return back.Length == 0 ? result : show(result) + " " + show(back);
	}

	/// <summary>
	/// As IDispatch finds it: the one method of that name, in any case, that COM sees (overloads marked
	/// ComVisible(false) left out), the arguments converted by the late binder, the omitted ones defaulted.
	/// Mono's late binding finds other members case-insensitively, which it can do for ASCII names only,
	/// so a property such as КСЕФ is read by reflection, as written.
	/// </summary>
	static object call(object target, string name, CallType call_type, params object[] args)
	{
		var seen = target.GetType().GetMethods().Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
			&& x.GetCustomAttribute<ComVisibleAttribute>()?.Value != false).ToArray();
		if (call_type != CallType.Method || seen.Length != 1)
		{
			if (name.All(c => c < 128))
				return Interaction.CallByName(target, name, call_type, args);
			return target.GetType().InvokeMember(name, call_type == CallType.Let ? BindingFlags.SetProperty : BindingFlags.GetProperty, null, target, args);
		}
		var p = seen[0].GetParameters();
		var type = Expression.GetDelegateType(p.Select(x => x.ParameterType).Concat(new[] { seen[0].ReturnType }).ToArray());
		var all = args.Concat(p.Skip(args.Length).Select(x => x.DefaultValue)).ToArray();
		return Interaction.CallByName(Delegate.CreateDelegate(type, target, seen[0]), "Invoke", CallType.Method, all);
	}

	static object value(string t)
	{
		if (t.StartsWith("\""))
			return Regex.Unescape(t.Substring(1, t.Length - 2));
		if (t.StartsWith("["))
			return token.Matches(t.Substring(1, t.Length - 2)).Cast<Match>().Select(a => value(a.Value)).ToArray();
		if (t == "null")
			return null;
		if (t.StartsWith("$"))
			return given[int.Parse(t.Substring(1)) - 1];
		if (t == "true" || t == "false")
			return t == "true";
		if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
			return i;
		if (t.EndsWith("d"))
			return double.Parse(t.TrimEnd('d'), CultureInfo.InvariantCulture);
		return decimal.Parse(t, CultureInfo.InvariantCulture);
	}

	static string show(object result)
	{
		if (result == null)
			return "null";
		if (result is string || !(result is IEnumerable))
			return Convert.ToString(result, CultureInfo.InvariantCulture);
		return "[" + string.Join(", ", ((IEnumerable)result).Cast<object>().Select(show)) + "]";
	}
}
