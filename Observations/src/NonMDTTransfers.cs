/*
 * Sends byte payloads to a service URL in the background and persists each one in the database
 * until the service acknowledges it, so unsent payloads survive restarts and are resent.
 * StartNewTransfer stores the payload and then starts it. InitFromDB restarts every stored
 * transfer, and CheckFaultedTasks restarts any whose task has faulted. A transfer counts as done
 * only when the response has a success status and its body is "received".
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Xamarin.Forms;

namespace Observations
{
	static class NonMDTTransfers
	{

		/// <summary>
		/// Holds one entry per transfer id while the transfer is running or after it has faulted;
		/// an entry is removed only after a successful send.
		/// </summary>
		static ConcurrentDictionary<Guid, Task> transferTasks = new ConcurrentDictionary<Guid, Task>();

		public static void InitFromDB()
		{
			IEnumerable<Database.NonMDTTransfer> nonMDTTransfers = Database.GetNonMDTTransfers();
			foreach (Database.NonMDTTransfer nonMDTTransfer in nonMDTTransfers)
			{
				StartTransfer(nonMDTTransfer.Id, nonMDTTransfer.Data, nonMDTTransfer.ServiceURL);
			}
		}


		public static void CheckFaultedTasks()
		{
			// Iterates over a snapshot, because StartTransfer replaces entries in the dictionary
			// during the loop.
			foreach (KeyValuePair<Guid, Task> transferTask in transferTasks.ToList())
			{
				if (transferTask.Value.IsFaulted)
				{
					Console.WriteLine("retrying failed non mdt transfer from app resume: " + transferTask.Key.ToString());
					Database.NonMDTTransfer nonMDTTransfer = Database.GetNonMDTTransfer(transferTask.Key);
					if (nonMDTTransfer != null)
					{
						StartTransfer(nonMDTTransfer.Id, nonMDTTransfer.Data, nonMDTTransfer.ServiceURL);
					}
				}
			}
		}

		public static Guid StartNewTransfer(byte[] data, string serviceURL)
		{
			Guid id = Guid.NewGuid();
			Database.AddNonMDTTransfer(new Database.NonMDTTransfer() { Id = id, Data = data, ServiceURL = serviceURL });
			StartTransfer(id, data, serviceURL);
			return id;
		}

		public static bool CheckIfTransmitting(Guid id)
		{
			return transferTasks.ContainsKey(id);
		}

		static void StartTransfer(Guid id, byte[] data, string serviceURL)
		{

			// The indexer replaces any earlier task stored for the same id. On success, the
			// database row is deleted before the entry is removed.
			transferTasks[id] = DoTransfer(id,data, serviceURL).ContinueWith(t =>
			{
				if (t.Result)
				{
					Database.DeleteNonMDTTransfer(id);
					transferTasks.TryRemove(id, out _);
				}
				else
				{
					Console.WriteLine("retrying failed non mdt transfer from task finish: " + id.ToString());
					Device.BeginInvokeOnMainThread(() => StartTransfer(id, data, serviceURL));
				}
			});
		}

		static async Task<bool> DoTransfer(Guid id, byte[] data, string serviceURL)
		{
			bool success = false;
			using HttpClient http = new HttpClient();
			while (!success)
			{
				Console.WriteLine("non mdt transmit: " + id.ToString());
				ByteArrayContent content = new ByteArrayContent(data);
				using var response = await http.PostAsync(serviceURL, content);
				string result = await response.Content.ReadAsStringAsync();
				// The comparison is case-insensitive, so "Received" also counts; otherwise the
				// loop waits five seconds and posts again with fresh content.
				success = response.IsSuccessStatusCode && result.ToLower() == "received";
				if (!success)
				{
					Console.WriteLine("non mdt transmit failed");
					await Task.Delay(5000);
				}
			}
			return success;
		}
	
	}
}
