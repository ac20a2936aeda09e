/*
 * Keeps open M304ManagerApplication connections keyed by new GUID strings. Add returns the key
 * that callers later pass to the indexer or to CloseAndRemove. Enumeration yields the devices
 * themselves.
 */
using System;
using System.Collections.Generic;

namespace Brivato.Internal
{
	class ConnectionPool : IEnumerable<M304ManagerApplication>, IDisposable
	{
		readonly Dictionary<string, M304ManagerApplication> devices = new Dictionary<string, M304ManagerApplication>();

		public M304ManagerApplication this[string id]
		{
			get
			{
				M304ManagerApplication dev;
				// An unknown or removed id throws KeyNotFoundException rather than returning null.
				if (devices.TryGetValue(id, out dev))
					return dev;
				else
					throw new KeyNotFoundException("Нет соединения с устройством");
			}
		}

		/// <summary>
		/// Добавляет новое устройство в пул
		/// </summary>
		/// <returns>ID устройства</returns>
		public string Add(M304ManagerApplication dev)
		{
			string id = generate_id();
			devices.Add(id, dev);
			return id;
		}

		/// <summary>
		/// Генерирует идентификатор устройства
		/// </summary>
		static string generate_id()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Закрывает соединение с устройтвом с указанным ID и удаляет его из пула
		/// </summary>
		public void CloseAndRemove(string DeviceID)
		{
			M304ManagerApplication device;
			// An unknown id is ignored. Close runs before Remove, so if Close throws, the entry
			// stays in the pool.
			if (devices.TryGetValue(DeviceID, out device))
			{
				device.Close();
				devices.Remove(DeviceID);
			}
		}

		IEnumerator<M304ManagerApplication> IEnumerable<M304ManagerApplication>.GetEnumerator()
		{
			return devices.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)devices.Values).GetEnumerator();
		}

		public void Dispose()
		{
			// If any Close throws, later devices stay open and the dictionary is not cleared.
			foreach (var dev in devices.Values)
				dev.Close();
			devices.Clear();
		}
	}
}
