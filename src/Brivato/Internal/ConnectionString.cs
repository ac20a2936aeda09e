/*
 * Parses a semicolon-separated list of key=value pairs into a port, an operator name and a
 * password, with keys matched case-insensitively in English or Russian; input without any '=' is
 * taken whole as the port, and null leaves all three unset.
 */
using System;
using System.Linq;

namespace Brivato.Internal {
	class ConnectionString {
		public ConnectionString() { }

		public ConnectionString(string serialized) {
			if (serialized != null)
				if (serialized.Contains('=')) {
					// Empty entries are dropped, so a trailing or doubled ';' is accepted.
					foreach (var pair in serialized.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
						var kv = pair.Split('=');
						// A pair without '=' or with a value containing '=' (e.g. "port=a=b"
						// splits into 3 parts) is rejected.
						if (kv.Length != 2)
							throw new ArgumentException("Некорректная строка соединения");
						var k = kv[0];
						var v = kv[1];
						// Keys outside these cases are ignored silently.
						switch (k.ToLower()) {
							case "port":
							case "порт":
								Port = v;
								break;
							case "operator":
							case "operatorname":
							case "оператор":
							case "имяоператора":
								OperatorName = v;
								break;
							case "password":
							case "пароль":
								Password = v;
								break;
						}
					}
				} else Port = serialized;
		}

		public string Port { get; set; }
		public string OperatorName { get; set; }
		public string Password { get; set; }
	}
}
