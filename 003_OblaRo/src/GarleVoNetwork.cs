/*
 * Receives gateway connector messages and applies remote file journal entries to each managed
 * share's in-memory tree of virtual files. HandleGatewayConnectorMessage does not apply live
 * journal events itself: it queues them on the owning share's ClientJournalQueue. CatchUp works
 * differently. It pulls batches of metadata from the client gateway API, starting at the share's
 * LastApplyedJournalTick, and passes each entry to ApplyJournal. ApplyJournal, and the richer
 * ApplyJournal2 that takes a whole journal event, choose delete, update or create against the
 * share's VFileIdIndex. Unknown files are built through CreateVirtuelFile, and AutoDownload
 * decides on downloads, folder icons and toasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Common;
using GatewayConnect;
using Newtonsoft.Json;
using RestSharp;


namespace OblaRo
{
	using System.Runtime.CompilerServices;
	using System.Xml.Serialization;
	using ApiInterface;
	using Common.Events;
	using Common.Events.Messages;
	using DataAccess;
	using Foundation;
	using Foundation.Logging;
	using Microsoft.Win32;
	using System.Collections.Concurrent;

	public partial class GarleVo
	{
		/// <summary>
		/// Dispatches on the envelope's message type. Each case catches and logs its own failures
		/// instead of rethrowing them. After the switch a "Trigger" item is added to RecieveSleep,
		/// including for message types no case handles.
		/// </summary>
		private void HandleGatewayConnectorMessage(Envelope envelope, GatewayConnector sender)
		{
			switch (envelope.MessageType)
			{
				case MessageType.ClientJournal:
					try
					{
						ClientJournalEvent clientJournalEvent = JsonConvert.DeserializeObject<ClientJournalEvent>(envelope.Message);

						// Find ManagedShare for this journal event
						ManagedShare managedShare = Shares.FirstOrDefault(s => s.ShareId == clientJournalEvent.RfVirtualFile.ShareId);

						// If we don't know virtual file of this journal event, check if we know virtual from
						// any of the shares on this device with the same share_id as virtual file's parent_id
						// of this journal event.
						if (managedShare == null)
						{
							// Candidate shares are the subshares of the event's share, matched by
							// their ParentShareId.
							var jid = Shares.Where(s => s.ParentShareId == clientJournalEvent.RfVirtualFile.ShareId);

							foreach (var share in jid)
							{
								var dude = share.VFileIdIndex.Values.FirstOrDefault(s => s.InternalName == clientJournalEvent.RfVirtualFile.ParrentId);

								// A subshare matches when it is itself the event file's parent, or
								// when its index holds that parent as a real entry. A parent still
								// named "Refreshing..." is a placeholder made by CreateVirtuelFile
								// and does not count.
								if (share.InternalName == clientJournalEvent.RfVirtualFile.ParrentId || (dude != null && dude.PublicName != "Refreshing..."))
								{
									managedShare = share;
									break;
								}
							}
						}

						// Events for shares this device does not hold are dropped. The break
						// leaves the switch, so the trigger below is still added.
						if (managedShare == null) break;

						var judas = managedShare.VFileIdIndex.Values.FirstOrDefault(f => f.InternalName == clientJournalEvent.RfVirtualFile.InternalName);
						// Polls every 500 ms while the same file is uploading from this device, so
						// the event is queued only after that upload ends.
						if (judas != null)
							while (judas.Uploading)
								Thread.Sleep(500);

						managedShare.LastRecieve = DateTime.Now;
						ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Success,"Append Incomming: " + envelope.MessageType + " of " + clientJournalEvent.ClientJournalEventType);
						// The event is only queued here, not applied. The NetworkEvent message is
						// sent after the queue has grown.
						managedShare.ClientJournalQueue.Add(clientJournalEvent);
						SendShareEventMessage(managedShare, ManagedShareEventType.NetworkEvent);
					}
					catch (Exception ex)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), ex);
					}

					break;

				case MessageType.ClientResponse:
					Log.LogInfo(envelope.MessageType.ToString());
					try
					{
						var domainMessage = JsonConvert.DeserializeObject<ClientInfo>(envelope.Message);
						// The connector is chosen by the ConnectionUrl inside the reply, not by
						// the sender argument.
						var gatewayConnector = DomainConnections[domainMessage.ConnectionUrl];
						// Online state
						gatewayConnector.NetworkState = GatewayConnector.NetworkStates.Online;
						// A confirmed reply clears the reconnect counter before the state change
						// is announced.
						gatewayConnector.ReconnectCounter = 0;
						ClientGatewayStateChanged(gatewayConnector);
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e);
					}

					break;
				case MessageType.CatchupDone:
					Log.LogInfo(envelope.MessageType.ToString());
					try
					{
						ClientJournalEvent clientJournalEvent = JsonConvert.DeserializeObject<ClientJournalEvent>(envelope.Message);
						// Unlike the ClientJournal case, the share is looked up only by ShareId,
						// with no subshare fallback.
						ManagedShare managedShare = Shares.FirstOrDefault(s => s.ShareId == clientJournalEvent.RfVirtualFile.ShareId);
						managedShare.LastRecieve = DateTime.Now;

						// A CatchUp event type means the server had no new records, so only a log
						// line is written. Any other type is queued exactly like a live
						// ClientJournal event.
						if (clientJournalEvent.ClientJournalEventType == ClientJournalEventType.CatchUp)
						{
							ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Success,"Catchup received, no new records, remove it");
						}
						else
						{
							ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Success,"Catchup received, event: " + clientJournalEvent.ClientJournalEventType);
							ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Success,"Append Incoming2: " + envelope.MessageType + " of " + clientJournalEvent.ClientJournalEventType);
							managedShare.ClientJournalQueue.Add(clientJournalEvent);
							SendShareEventMessage(managedShare, ManagedShareEventType.NetworkEvent);
						}

						// Either way the share is marked Syncing and online once the catch-up
						// reply arrives.
						managedShare.Status = ManagedShareStatusCodes.Syncing;
						managedShare.Online = true;
					}
					catch (Exception ex)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), ex);
					}
					break;

				case MessageType.DomainMessage:
					Log.LogInfo(envelope.MessageType.ToString());
					try
					{
						var domainMessage = JsonConvert.DeserializeObject<DomainMessage>(envelope.Message);

						// UserDeleted is the only domain event acted on, and the listed ones are
						// accepted without action. Any other value throws, the catch logs it, and
						// "Go" is then not added.
						switch (domainMessage.DomainEventType)
						{
							case DomainEventType.UserDeleted:
								Log.LogInfo("*** Received user deleted signalr message. Wiping device and logging out.");
								// Local data is wiped before logout is published. Which logout
								// message is sent depends on whether OAuth is enabled in the
								// skinning labels.
								WipeDevice();
								if (_skinningLabels.OAuthIsEnabled)
									this._eventPublisher.Publish(new RequestLogoutMessage());
								else
									this._eventPublisher.Publish(new OldLoginFinishedMessage(false));
								break;

							case DomainEventType.ConfigurationChanged:
							case DomainEventType.UserTemporarilySuspended:
							case DomainEventType.UserReactivated:
							case DomainEventType.ConnectionDown:
							case DomainEventType.ConnectionUp:
							case DomainEventType.PermissionChange:
							case DomainEventType.AddedToVirtualTeam:
							case DomainEventType.RemovedFromVirtualTeam:
							case DomainEventType.UserPasswordUpdated:
							case DomainEventType.UserPasswordReset:
							case DomainEventType.UserUpdated:
							case DomainEventType.UserAdded:
								break;

							default:
								throw new ArgumentOutOfRangeException($"Unsupported domain event type : {domainMessage.DomainEventType}");
						}

						// "Go" is added only after a domain message was handled without error, in
						// addition to the "Trigger" added for every message.
						RecieveSleep.Add("Go");
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e);
					}
					break;
			}
			RecieveSleep.Add("Trigger");
		}

	/// <summary>
	/// Applies one catch-up entry. A known id is deleted or updated, an unknown id is created, and
	/// an unknown id marked deleted is ignored. Returns false only when UpdateVirtuelFile reports
	/// failure. Exceptions from delete, update or create are logged and still return true, so
	/// CatchUp moves on to the next entry.
	/// </summary>
	private bool ApplyJournal(ManagedShare managedShare, RfVirtualFile rfVirtualFile)
		{
			VirtualFile virtualFile = null;

			//Virtual file already known
			if (managedShare.VFileIdIndex.TryGetValue(rfVirtualFile.InternalName, out virtualFile))
			{
				// If file is own file, don't do anything
				if (managedShare.Fileshare == virtualFile)
				{
					// The share's own root entry is never altered by journal entries.
					this.ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Success,$"Item with share ID ({rfVirtualFile.InternalName}) detected. Skipped: {rfVirtualFile.PublicName}");

					return true;
				}

				//Deleted
				if (rfVirtualFile.Deleted)
				{
					try
					{
						//update our info
						managedShare.VFileIdIndex.Remove(virtualFile.InternalName);
						// The file leaves the id index first, then the tree through Remove.
						Remove(virtualFile);
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e, "Catchup Delete failed.");
					}
				}
				//Update
				else
				{
					try
					{
						if (!UpdateVirtuelFile(virtualFile, rfVirtualFile, true,string.Empty))
						{
							return false;
						}
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e, "CatchUp Update failed.");
					}
				}
			}
			//Unknown file
			else
			{
				if (!rfVirtualFile.Deleted)
				{
					try
					{
						virtualFile = CreateVirtuelFile(managedShare, rfVirtualFile, true);
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e, "CatchUp Create failed");
					}
				}
			}

			return true;
		}

		private bool ApplyJournal2(ManagedShare managedShare, ClientJournalEvent journal, bool toast, bool catchup, bool updateFromSubshare = false)
		{
			VirtualFile alreadyExistingVirtualFile;

			// If it's a subshare item, delete the subshare's parent id,
			// so the file appears in the parent destination share, which it
			// needs to since that is how desktop apps see the virtual drive
			var rfVirtualFile = (RfVirtualFile) journal.RfVirtualFile.Clone();
			// The clone leaves journal.RfVirtualFile untouched. The lock checks below read the
			// server's values from it, while rfVirtualFile may be re-parented or have its hash
			// cleared.
			var isSubshare = managedShare.ShareType == ShareType.Subshare;
			if (isSubshare)
			{
				rfVirtualFile = UpdateParentToSubshare(managedShare, rfVirtualFile);
			}

			// check if this journal was generated by this device
			try
			{
				// Any file whose TransmitIdList holds this journal's TransmitId marks the event as
				// sent by this device, so it is skipped with true. The scan walks the whole index.
				var virtualFileResult = managedShare.VFileIdIndex.Values.ToList().Find(f => f.TransmitIdList.Contains(journal.TransmitId));
				if (virtualFileResult != null) return true;
			}
			catch (Exception e)
			{
				Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e);
				// Unlike every other failure in this method, an error here is rethrown to the
				// caller.
				throw;
			}

			// Virtual file already known
			if (managedShare.VFileIdIndex.TryGetValue(rfVirtualFile.InternalName, out alreadyExistingVirtualFile))
			{
				// Fills a missing FolderPath from the parent's virtual path. This also completes
				// files created during catch-up, which CreateVirtuelFile leaves without a
				// FolderPath.
				if (string.IsNullOrEmpty(alreadyExistingVirtualFile.FolderPath))
					alreadyExistingVirtualFile.FolderPath = GetVirtuelPath(alreadyExistingVirtualFile.Parent);

				// Deleted
				if (rfVirtualFile.Deleted)
				{
					try
					{
						// update our info
						//generate file path for notification
						var filePath = GetVirtuelPath(alreadyExistingVirtualFile);

						managedShare.VFileIdIndex.Remove(alreadyExistingVirtualFile.InternalName);
						Remove(alreadyExistingVirtualFile);
						NotifyDriveFilePath(filePath, 2, true);
						if (toast)
						{
							this.AddToastEventUi(new ToastEvent { MessageId = "FILE104", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true }, alreadyExistingVirtualFile);
						}
					}
					catch (Exception ex)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), ex, "Catchup Delete failed");
					}
				}

				// File locks changed
				else if (journal.ClientJournalEventType == ClientJournalEventType.LockUpdate || journal.ClientJournalEventType == ClientJournalEventType.LockDel)
				{
					// Lock changes made by this device are not reapplied. For other devices the
					// lock flag follows the event type: LockUpdate sets it and LockDel clears it.
					if (journal.RfVirtualFile?.FileLock?.DeviceId != _deviceIdProvider.GetDeviceId())
					{
						alreadyExistingVirtualFile.IsFileLocked = (journal.ClientJournalEventType == ClientJournalEventType.LockUpdate) ? true : false;
						alreadyExistingVirtualFile.FileLock = rfVirtualFile.FileLock;

						// The tick only moves forward. For example, local 5 and event 7 gives 7,
						// while an event tick of 4 leaves 5.
						if (journal.RfVirtualFile?.Tick > alreadyExistingVirtualFile.Tick)
							alreadyExistingVirtualFile.Tick = (int) journal.RfVirtualFile?.Tick;
						
						ChangeFileLockIcon(alreadyExistingVirtualFile, alreadyExistingVirtualFile.IsFileLocked);

						if (journal.ClientJournalEventType == ClientJournalEventType.LockDel)
						{
							// reset creation time field or last file change wont sync
							MoveCreateTimeOnFilesJournals(managedShare, alreadyExistingVirtualFile);

							// The lock store entry is found by the file's public name, not by its
							// id.
							var fileLockStoreItem = _fileLockStore.FindByFileName(rfVirtualFile.PublicName);
							_fileLockStore.Remove(fileLockStoreItem);
						}
					}

					// The toast and lock log run for every lock event, including those from this
					// device.
					if (toast)
					{
						this.AddToastEventUi(new ToastEvent { MessageId = "FILE102", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, alreadyExistingVirtualFile);
					}
					LogLockSignalRMessage(alreadyExistingVirtualFile, journal.ClientJournalEventType, rfVirtualFile.FileLock);
				}

				// Update
				else
				{
					try
					{
						// AutoDownload runs before the update, so it sees the file's current sync
						// setting and attributes.
						AutoDownload(alreadyExistingVirtualFile, toast);

						if (journal.DeviceId != _deviceIdProvider.GetDeviceId())
						{
							if (journal.DeviceId != _deviceIdProvider.GetDeviceId())
							{
								rfVirtualFile.FilehHash = null; // Preventing the virtual client from downloading and writing the file again
							}

							if (!UpdateVirtuelFile(alreadyExistingVirtualFile, rfVirtualFile, catchup, journal.DeviceId))
							{
								return false;
							}

							// After another device's change, the file's sync type is reset from
							// its parent, or to None when the parent is not in the index. The
							// parent is then notified with code 3.
							var parent = managedShare.VFileIdIndex.Values.FirstOrDefault(f => f.InternalName == alreadyExistingVirtualFile.ParrentId);
							SetSyncType(alreadyExistingVirtualFile, parent != null ? parent.Sync : SyncType.None);
							NotifyDriveFile(parent, 3);
						}
						else
						{
							// Events from this device update the file only when they come from a
							// subshare or the share contains a subshare.
							if (updateFromSubshare)
							{
								if (!UpdateVirtuelFile(alreadyExistingVirtualFile, rfVirtualFile, catchup, journal.DeviceId))
								{
									return false;
								}
							}

							if (IsSubshareInShare(managedShare))
							{
								if (!UpdateVirtuelFile(alreadyExistingVirtualFile, rfVirtualFile, catchup, journal.DeviceId))
								{
									return false;
								}
							}
						}
					}
					catch (Exception e)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e, "CatchUp Update failed");
					}
				}
			}
			//Unknown file
			else if (!(journal.ClientJournalEventType == ClientJournalEventType.AccessChange))
			{
				try
				{
					//Create File
					alreadyExistingVirtualFile = CreateVirtuelFile(managedShare, rfVirtualFile, catchup);
					AutoDownload(alreadyExistingVirtualFile, toast);
				}
				catch (Exception e)
				{
					Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e, "CatchUp Create failed.");
				}
			}

			// Stays null when the file was unknown and creation threw, so the user is only copied
			// onto a found or created file.
			if (alreadyExistingVirtualFile != null)
				alreadyExistingVirtualFile.User = rfVirtualFile.User;

			return true;
		}

		/// <summary>
		/// Handles folders and files separately. A folder with a sync type gets the synced folder
		/// icon. A file is queued for download when it, or its direct parent, syncs. Toasts are
		/// shown only when Toast is true.
		/// </summary>
		private void AutoDownload(VirtualFile virtualFile, bool Toast)
		{
			if (virtualFile.Sync != SyncType.None && virtualFile.Attributes.HasFlag(FileAttributes.Directory))
			{
				try
				{
					var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "folder-pc-client_synced.ico");
					
					VirtualFile x = virtualFile;
					string path = virtualFile.PublicName;
					// Builds the drive-relative path by walking parents up to "Root". For example,
					// file b in folder a directly under Root gives "a\b", and the icon is set on
					// DriveLetter + "\" + "a\b".
					while (x.ParrentId != "Root")
					{
						path = Path.Combine(x.Parent.PublicName, path);
						x = x.Parent;
					}

					SetFolderIcon(icon, _configurationManager.Configuration.DriveLetter + "\\" + path, 0);

					if (Toast)
					{
						this.AddToastEventUi(new ToastEvent { MessageId = "FILE101", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, virtualFile);
					}
				}
				catch (Exception e)
				{
					Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), e);
				}
			}
			else
			{
				VirtualFile parent = virtualFile.ManagedShare.VFileIdIndex.Values.FirstOrDefault(f => f.InternalName == virtualFile.ParrentId);

				// Autosync file, or directly in a autosync folder
				if (virtualFile.Sync != SyncType.None || (parent != null && parent.Sync != SyncType.None && virtualFile.EndOfFile > 0))
				{
					// Names on the upload blacklist are never queued for download and get no
					// toast.
					if (Helpers.GetUploadBlackListState(virtualFile.PublicName) == UploadBlackListState.None)
					{
						virtualFile.ManagedShare.DownloadList.Add(virtualFile);
						ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Success, $"AutoDownload Triggered: {virtualFile.PublicName} - ID: {virtualFile.InternalName}");
						if (Toast)
						{
							// Tick 1 or below picks FILE201 and a higher tick picks FILE202; the
							// non-download branch below does the same with FILE101 and FILE102.
							if (virtualFile.Tick <= 1)
							{
								this.AddToastEventUi(new ToastEvent { MessageId = "FILE201", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, virtualFile);
							}
							else
							{
								this.AddToastEventUi(new ToastEvent { MessageId = "FILE202", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, virtualFile);
							}
						}
					}
				}
				else
				{
					if (Toast)
					{
						if (virtualFile.Tick <= 1)
						{
							this.AddToastEventUi(new ToastEvent { MessageId = "FILE101", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, virtualFile);
						}
						else
						{
							this.AddToastEventUi(new ToastEvent { MessageId = "FILE102", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open }, virtualFile);
						}
					}

				}
			}

			return;
		}

		/// <summary>
		/// Posts the catch-up request, then deserializes the response body again by hand. Returns
		/// null when the body yields no object.
		/// </summary>
		private CatchUpResponseData CatchUpResponse(string uri, CatchUpFile catchUpFile)
		{
			var response = _clientGatewayApiClient.Execute<CatchUpResponse>(uri, Method.POST, catchUpFile);
			var catchupResponse = JsonConvert.DeserializeObject<CatchUpResponse>(response.Content);
			return catchupResponse?.Data;
		}

		/// <summary>
		/// Runs under _catchupLock, so only one catch-up runs at a time. Returns true on success,
		/// on Stop, when a full catch-up is deferred, or when there is nothing new. Returns false
		/// when an entry fails to apply. On any exception it also sets Failure, moves LastRecieve
		/// ten minutes ahead, and returns false. The early returns skip the Syncing step and the
		/// share event at the end.
		/// </summary>
		private bool CatchUp(ManagedShare managedShare)
		{
			lock (_catchupLock)
			{
			ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, "CatchUp Started");
			string uri = "";
			managedShare.Status = ManagedShareStatusCodes.Catchuping;
			try
			{
				GatewayConnector gatewayConnector = (GatewayConnector)managedShare.GatewayConnector;
				using (AdvancedWebClient webClient = new AdvancedWebClient())
				{
					webClient.Timeout = 120; //2 Minutes
					webClient.Compress = true;
					string dontcatchupattheonedrivelocalcatchupfolder = "";

					try
					{
						// On connectors whose ParentHub contains the name below, a marker file in
						// the share's config folder records a completed catch-up. Without the
						// marker the tick is reset to 0 so the whole share is fetched, and the
						// path is kept so the marker is written afterwards.
						if (gatewayConnector.ParentHub.ToUpper().Contains("SHAREHUB.EXAMPLE"))
						{
							dontcatchupattheonedrivelocalcatchupfolder = Path.Combine(_configurationManager.Configuration.UserConfigPath, managedShare.SharePath, "AutoCatchUp_0001.txt");
							if (!File.Exists(dontcatchupattheonedrivelocalcatchupfolder)) {
								managedShare.LastApplyedJournalTick = 0;
							}
							else
							{
								dontcatchupattheonedrivelocalcatchupfolder = "";
							}
						}
					}
					catch (Exception ex)
						{
						// A failure in the marker check is only logged; the catch-up continues
						// with the current tick.
						Log.LogException(
							MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(),
							ex, $"CatchupFailed:{managedShare?.AliasName}-{uri}");
						LogSpaceManagerDebug("CAT103", "CatchupFailed", true, LogEntryType.Error);
					}

					// A tick of 0 is sent to the server as -1. Both a reset share and a share with
					// no history therefore request from -1.
					if (managedShare.LastApplyedJournalTick == 0)
						managedShare.LastApplyedJournalTick = -1;

					var tick = managedShare.LastApplyedJournalTick;

					// Get Catchup
					var catchupFile = new CatchUpFile
					{
						FromTick = tick,
						InitialTick = tick,
						BatchSize = 10000
					};

					var baseUri = new Uri($"{ClientGatewayApiClient.ClientGateWayUrl}{gatewayConnector.UserDomain.Domain.Url}", UriKind.Absolute);
					var relativeAddress = new Uri($"api/shares/{managedShare.ShareId}/metadata", UriKind.Relative);

					var address = new Uri(baseUri, relativeAddress);
					uri = address.ToString();

					Log.LogInfo("Catchup:{0}-{1}", managedShare.AliasName, uri);
					ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Get CatchUp, lastapplied: {managedShare.LastApplyedJournalTick}, startTick: -1");
					var catchupResponseData = CatchUpResponse(uri, catchupFile);
					// A full catch-up requested by the server is deferred through DoFullCathUp and
					// ShareChanged only when the share already had history. Starting from -1, the
					// returned entries are applied here instead.
					if (catchupResponseData?.FullCatchup == true && managedShare.LastApplyedJournalTick != -1)
					{
						managedShare.DoFullCathUp = true;
						managedShare.ShareChanged = true;

						managedShare.LastRecieve = DateTime.Now;
						return true;
					}

					ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Got CatchUp, Entries: {catchupResponseData?.VirtualFiles.Count}");

					int count = catchupResponseData?.VirtualFiles.Count ?? 0;
					// Nothing new: the share is up to date and ready, as at the end of a full run.
					if (count == 0) { managedShare.Status = ManagedShareStatusCodes.Active; return true; }
					// Each pass applies one batch of up to 10000 entries and advances
					// LastApplyedJournalTick per entry, then to the batch's LargestTick. It
					// requests the next batch from that tick until an empty batch comes back.
					while (count > 0)
					{
						if (catchupResponseData != null)

							foreach (var rfVirtualFileJsonData in catchupResponseData.VirtualFiles)
							{
								// Stopping returns true mid-batch and keeps the ticks applied so
								// far.
								if (Stop)
								{
									return true;
								}

								string fileName = null;
								// For deletions the full path is captured while the file still
								// exists, so the drive can be notified after ApplyJournal removes
								// it.
								if (rfVirtualFileJsonData.Deleted)
								{
									// capture virtualfile before it is deleted
									if (managedShare.VFileIdIndex.TryGetValue(rfVirtualFileJsonData.Id, out var virtualFile))
									{
										fileName = virtualFile.GetFullPath();
									}
								}

								// On failure the tick stays at the last applied entry, so a later
								// catch-up resumes from there.
								if (!ApplyJournal(managedShare, new RfVirtualFile(rfVirtualFileJsonData)))
								{
									managedShare.Status = ManagedShareStatusCodes.Syncing;
									return false;
								}
								else if (fileName != null)
								{
									NotifyDriveFilePath(fileName, 2, true);
								}

								managedShare.LastApplyedJournalTick = rfVirtualFileJsonData.ShareTick;
							}

						ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Update lastapplied from, {managedShare.LastApplyedJournalTick} to {catchupResponseData?.LargestTick}");
						// A null response sets the tick to 0.
						managedShare.LastApplyedJournalTick = catchupResponseData?.LargestTick ?? 0;

						// Get new batch
						tick = catchupResponseData?.LargestTick ?? 0;
						catchupFile.FromTick = tick;
						catchupFile.InitialTick = tick;
						ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Getting additional entries, starting from: {managedShare.LastApplyedJournalTick}");
						catchupResponseData = CatchUpResponse(uri, catchupFile);

						count = catchupResponseData?.VirtualFiles.Count ?? 0;
						ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Got additional CatchUp, Entries:{count}");
					}


					ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, $"Catchup Done, Update lastapplied from, {managedShare.LastApplyedJournalTick} to {catchupResponseData?.ShareTick}");
					if (catchupResponseData != null) managedShare.LastApplyedJournalTick = catchupResponseData.LargestTick;
					ShowUpToDateToast(managedShare, tick);

					// The marker file holds the version number and is written only after every
					// batch succeeded. An interrupted run therefore starts from 0 again next time.
					if (dontcatchupattheonedrivelocalcatchupfolder != "")
					{
						File.WriteAllText(dontcatchupattheonedrivelocalcatchupfolder, _configurationManager.Configuration.VersionInfo.VersionNumber);
					}

					try
					{
						ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Success, "ShareQ at: " + managedShare.ClientJournalQueue.Count());
					}
					catch (Exception ex)
					{
						Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), ex, "clear incomming Q failed?");
					}

					managedShare.Status = ManagedShareStatusCodes.Active;
					managedShare.LastRecieve = DateTime.Now;
					// Announces the share as ready to download once the catch-up has completed.
					this._eventPublisher.Publish(new SetShareStateMessage(managedShare.ShareId, false, ShareState.ReadyToDownload));
				}
			}
			catch (Exception ex)
			{
				Log.LogException(MethodBase.GetCurrentMethod().DeclaringType?.Assembly.GetName().Version.ToString(), ex, $"catchup failed? {uri}");
				managedShare.Status = ManagedShareStatusCodes.Failure;
				managedShare.LastRecieve = DateTime.Now.AddMinutes(10);
				return false;
			}

			if (managedShare.Status == ManagedShareStatusCodes.Catchuping)
			{
				managedShare.Status = ManagedShareStatusCodes.Syncing;
			}
			// Sent only on the path that runs through the whole catch-up, not on the early
			// returns.
			SendShareEventMessage(managedShare, ManagedShareEventType.NetworkEvent);
		}

			return true;
		}

		/// <summary>
		/// Does nothing when LastApplyedJournalTick is 0. The toast shows only when
		/// DisableIncomingFilesToasts is set and false; null counts as disabled. The change flags
		/// are set whether or not the toast shows.
		/// </summary>
		private void ShowUpToDateToast(ManagedShare managedShare, int fromTick)
		{
			if (managedShare.LastApplyedJournalTick != 0)
			{
				// Show up to date toast, but only for shares
				if (_configurationManager.Configuration.DisableIncomingFilesToasts.HasValue && !_configurationManager.Configuration.DisableIncomingFilesToasts.Value)
				{
					this.AddToastEventUi(new ToastEvent
					{
						ToastEventType = ToastEventType.UpToDate,
						Data1 = managedShare.AliasDisplay,
						IsFromNetwork = true,
						HandleType = ToastHandleType.Open
					});
				}

				FilesystemChanged = true;
				managedShare.ShareChanged = true;
			}
		}

		/// <summary>
		/// Builds a virtual file for an unknown id, attaches it under its parent, indexes it, and
		/// applies the entry. It is then marked as not local with LocalPos 0.
		/// </summary>
		private VirtualFile CreateVirtuelFile(ManagedShare managedShare, RfVirtualFile rfVirtualFile, bool catchup)
		{
			VirtualFile virtualFile = null;

			// Get Parent
			VirtualFile parent = null;
			if (!managedShare.VFileIdIndex.TryGetValue(rfVirtualFile.ParrentId, out parent))
			{
				// A parent id equal to the share id means the file sits directly under the share
				// root.
				if (rfVirtualFile.ParrentId == managedShare.ShareId)
				{
					parent = managedShare.Fileshare;
				}
				else
				{
					// Otherwise a placeholder named "Refreshing..." with ParrentId "DontKnow" is
					// indexed under the missing parent's id. The new file can then attach to it,
					// and HandleGatewayConnectorMessage treats such placeholders as unknown
					// parents.
					parent = new VirtualFile("Refreshing...");
					parent.ParrentId = "DontKnow";
					parent.InternalName = rfVirtualFile.ParrentId;
					parent.ManagedShare = managedShare;
					managedShare.VFileIdIndex.Add(parent.InternalName, parent);
				}
			}

			// Prepare new file
			virtualFile = new VirtualFile(rfVirtualFile.PublicName);
			virtualFile.ParrentId = parent.InternalName;
			virtualFile.InternalName = rfVirtualFile.InternalName;
			virtualFile.ShareId = managedShare.ShareId;
			// The new file inherits its sync type from the parent, which is None-or-whatever the
			// placeholder carries when the parent is unknown.
			virtualFile.Sync = parent.Sync;
			virtualFile.ManagedShare = managedShare;


			// Insert new file
			parent.AddFile(virtualFile);
			managedShare.VFileIdIndex.Add(virtualFile.InternalName, virtualFile);

			// Apply Journal Entry to Virtual File
			UpdateVirtuelFile(virtualFile, rfVirtualFile, catchup,string.Empty);

			// Update new file
			virtualFile.Local = false;
			virtualFile.LocalDate = DateTime.Now;
			virtualFile.LocalPos = 0;

			// During catch-up no drive notification is sent and FolderPath is left empty.
			// ApplyJournal2 fills it when the file is next touched.
			if (!catchup)
			{
				NotifyDriveFile(virtualFile, 1);

				virtualFile.FolderPath = GetVirtuelPath(parent);
			}

			return virtualFile;
		}
	}
}
