/*
 * Remembers, per command string, whether the connected device accepts it. Each Connected event
 * probes the fixed list with FailSafeCommand, and any other command is probed lazily by the
 * indexer on its first lookup. An error whose message contains SOFTCOMMAN marks the command as
 * unsupported.
 */
using System.Collections.Generic;
using Brivato;
using Brivato.Internal;
using NLog;


namespace Brivato.Internal {
	sealed class SupportedCommandStorage
	{
		static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		readonly Brivato.EKKR.Connection connection;
		readonly Dictionary<string, bool> detected = new Dictionary<string, bool>();

		public SupportedCommandStorage(Brivato.EKKR.Connection connection)
		{
			this.connection = connection;
			connection.Connected += ekkr_connected;
		}

		/// <summary>
		/// Commands probed eagerly on every connect. Results overwrite earlier cache entries, and
		/// entries are never cleared.
		/// </summary>
		static readonly string[] check_on_connect = new string[] { "PSDt" };

		void ekkr_connected()
		{
			foreach (var c in check_on_connect) {
				try {
					connection.FailSafeCommand(c);
					logger.Debug("РРО поддерживает команду {0}", c);
					detected[c] = true;
				}
				catch (EkkrOperationErrorException exc) {
					if (exc.ContainsMessage("SOFTCOMMAN")) {
						logger.Debug("РРО не поддерживает команду {0}", c);
						detected[c] = false;
					} else {
						// No entry is recorded here, so a later indexer lookup probes this command
						// again.
						logger.Error(exc, "{0}: {1}", c, exc);
					}
				}

			}
		}

		public bool this[string command] {
			get {
				// A cached answer returns at once. Otherwise the lookup sends the command itself
				// to find out.
				if (detected.TryGetValue(command, out var result)) return result;

				try {
					connection.Command(command);
					logger.Debug("РРО поддерживает команду {0}", command);
					detected[command] = true;
					return true;
				}
				catch (EkkrOperationErrorException exc) {
					if (exc.ContainsMessage("SOFTCOMMAN")) {
						detected[command] = false;
						logger.Debug("РРО не поддерживает команду {0}", command);
						return false;
					}

					// Errors other than SOFTCOMMAN propagate to the caller and leave the command
					// uncached.
					throw;
				}

			}
		}

	}
}
