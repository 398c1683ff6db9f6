/*
 * Keeps a license alive by repeatedly sending a server a random challenge, and extends the
 * license's validity only when the reply proves it answers that exact challenge.
 * KeepAliveSession.CheckLicense sends its request through a LicenseActivator and expects the nonce
 * back in encrypted form. ActivationSession.ValidateWithServer sends its request over a WCF
 * channel and expects a signed reply that carries the nonce and the product id. Both requests
 * share a 33-byte header followed by a payload, and both end the runtime session and report the
 * license once the last good reply is older than the allowed age. ActivationSession instances live
 * in a static dictionary keyed by session id, and most of the static helpers lock that dictionary
 * while they stop timers, close channels or run checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;
using System.Threading;
using System.Data;

namespace Licensing
{
	internal partial class HardwareIdentifier : LicenseProvider
	{

		internal partial class KeepAliveSession
		{
			/// <summary>
			/// Takes an object state, as a timer callback does, but ignores it. The age test runs
			/// first, and only a session still within its age sends a heartbeat. A good reply
			/// resets CreatedAt, so the license expires only after MaxAgeSeconds pass with no good
			/// reply. For example, with 3600 seconds and every reply failing since 10:00, the first
			/// call after 11:00 ends the session.
			/// </summary>
			internal void CheckLicense(object state)
			{
				if ((DateTime.Now - this.CreatedAt).TotalSeconds > (double)this.MaxAgeSeconds)
				{
					// When notifications are suppressed, the Expired status is only recorded.
					// Otherwise HDD mode shows it and ExternalAssembly mode raises it, and any
					// other mode does neither.
					if (LicenseRuntime.RuntimeSession.GetInstance().SuppressNotifications)
					{
						LicenseRuntime.RuntimeSession.GetInstance().Status = LicenseRuntime.LicenseStatus.Expired;
					}
					else
					{
						if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD)
						{
							LicenseRuntime.RuntimeSession.GetInstance().ShowStatus(LicenseRuntime.LicenseStatus.Expired);
						}
						if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly)
						{
							LicenseRuntime.RuntimeSession.GetInstance().RaiseStatus(LicenseRuntime.LicenseStatus.Expired);
						}
					}
					// The reminder stops and the runtime session ends before the license goes to
					// HandleLicenseState. The return then skips the heartbeat.
					this.StopReminder();
					LicenseRuntime.RuntimeSession.EndSession();
					HardwareIdentifier.KeepAliveSession.HandleLicenseState(this.License);
					return;
				}
				// Any exception while building, sending or decrypting is swallowed. CreatedAt
				// stays unchanged, so a later age test catches a server that keeps failing.
				try
				{
					byte[] identifierBytes = BitConverter.GetBytes(this.Identifier);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] nonce = new byte[8];
					random.GetBytes(nonce);
					// Request layout: byte 0 is command 1, bytes 1-8 hold the identifier in
					// BitConverter's machine byte order, bytes 9-16 hold the nonce, bytes 17-32
					// hold the product GUID, and the payload starts at byte 33. A 20-byte payload
					// gives a 53-byte request.
					byte[] request = new byte[33 + this.Payload.Length];
					request[0] = 1;
					Array.Copy(identifierBytes, 0, request, 1, 8);
					Array.Copy(nonce, 0, request, 9, 8);
					Array.Copy(this.ProductId.ToByteArray(), 0, request, 17, 16);
					Array.Copy(this.Payload, 0, request, 33, this.Payload.Length);
					HardwareIdentifier.LicenseActivator activator = new HardwareIdentifier.LicenseActivator(this.Owner);
					byte[] response = activator.Activate2(request);
					// A null reply or one shorter than 8 bytes is ignored and counts as no reply.
					if (response != null && response.Length >= 8)
					{
						byte[] decrypted = new byte[0];
						SymmetricAlgorithm symmetricAlgorithm = App.Licensing.LicenseChecker.CreateCipher();
						symmetricAlgorithm.Mode = CipherMode.CBC;
						// CreateDecryptor takes the key and then the IV, so KeyMaterial is the key
						// and EncryptionKey is the IV. FlushFinalBlock strips the padding, and bad
						// padding throws into the catch below.
						ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(HardwareIdentifier.KeyMaterial, HardwareIdentifier.EncryptionKey);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
						cryptoStream.Write(response, 0, response.Length);
						cryptoStream.FlushFinalBlock();
						decrypted = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();
						// Only a plaintext of exactly 8 bytes equal to this call's nonce counts,
						// so a reply to an earlier request does not match.
						if (decrypted != null && decrypted.Length == 8 && HardwareIdentifier.MatchBytesAt(decrypted, nonce, 0, 0, 8))
						{
							this.CreatedAt = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Runs one WCF heartbeat per session id. Each good signed reply moves LastVerified
		/// forward, and when LastVerified grows too old the session ends.
		/// </summary>
		internal class ActivationSession
		{
			/// <summary>
			/// This registry is shared by all sessions and also serves as the lock object for the
			/// static helpers.
			/// </summary>
			private static Dictionary<string, HardwareIdentifier.ActivationSession> Sessions = new Dictionary<string, HardwareIdentifier.ActivationSession>();

			internal System.Threading.Timer HeartbeatTimer;

			private ulong MachineId;

			private byte[] RequestPayload;

			private int MaxAgeSeconds;

			private string ServerAddress;

			private DateTime LastVerified;

			private Guid ProductId;

			private int LicenseType;

			/// <summary>
			/// A null Channel means no open channel, and ValidateWithServer then calls OpenChannel
			/// before it sends.
			/// </summary>
			private ILicenseService Channel;

			private HardwareIdentifier.LicenseInfo License;

			private ChannelFactory<ILicenseService> ServiceChannelFactory;

			/// <summary>
			/// Binding, Credential and Endpoint are read only when OpenChannel has to build a new
			/// factory.
			/// </summary>
			internal NetTcpBinding Binding;

			internal NetworkCredential Credential;

			internal string Endpoint;

			/// <summary>
			/// Set while OpenChannel runs. ValidateWithServer returns at once while it is set and
			/// skips even the expiry test.
			/// </summary>
			private bool IsReconnecting;

			/// <summary>
			/// A new GUID string by default. On expiry it is passed to EndSession along with the
			/// global EndSession call.
			/// </summary>
			internal string SessionId = Guid.NewGuid().ToString();

			private static void ReportLicenseInvalid(HardwareIdentifier.LicenseInfo license)
			{
				HardwareIdentifier.KeepAliveSession.HandleLicenseState(license);
			}

			internal static void DisposeAllTimers()
			{
				bool flag = false;
				try
				{
					// The ref flag records whether the lock was taken, so the finally block exits
					// only a lock it holds.
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					using (Dictionary<string, HardwareIdentifier.ActivationSession>.Enumerator enumerator = HardwareIdentifier.ActivationSession.Sessions.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							KeyValuePair<string, HardwareIdentifier.ActivationSession> keyValuePair = enumerator.Current;
							keyValuePair.Value.DisposeTimer();
						}
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			internal static void DisposeSession(string sessionId)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					if (HardwareIdentifier.ActivationSession.Sessions.ContainsKey(sessionId))
					{
						HardwareIdentifier.ActivationSession.Sessions[sessionId].DisposeTimer();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			/// <summary>
			/// Reads the count without taking the lock.
			/// </summary>
			internal static int GetSessionCount()
			{
				return HardwareIdentifier.ActivationSession.Sessions.Count;
			}

			/// <summary>
			/// Closes each channel and then empties the registry. Timers are not stopped here;
			/// DisposeAllTimers does that.
			/// </summary>
			internal static void CloseAllChannels()
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					using (Dictionary<string, HardwareIdentifier.ActivationSession>.Enumerator enumerator = HardwareIdentifier.ActivationSession.Sessions.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							KeyValuePair<string, HardwareIdentifier.ActivationSession> keyValuePair = enumerator.Current;
							keyValuePair.Value.CloseServiceChannel();
						}
						HardwareIdentifier.ActivationSession.Sessions.Clear();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			/// <summary>
			/// Closes the channel and removes the entry. An unknown id does nothing.
			/// </summary>
			internal static void CloseChannel(string sessionId)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					if (HardwareIdentifier.ActivationSession.Sessions.ContainsKey(sessionId))
					{
						HardwareIdentifier.ActivationSession.Sessions[sessionId].CloseServiceChannel();
						HardwareIdentifier.ActivationSession.Sessions.Remove(sessionId);
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			/// <summary>
			/// Drops every entry without closing channels or stopping timers.
			/// </summary>
			internal static void ClearSessions()
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					HardwareIdentifier.ActivationSession.Sessions.Clear();
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			/// <summary>
			/// Adds without the lock. Dictionary.Add throws ArgumentException when the id is
			/// already registered.
			/// </summary>
			internal static void RegisterSession(string sessionId, HardwareIdentifier.ActivationSession session)
			{
				HardwareIdentifier.ActivationSession.Sessions.Add(sessionId, session);
			}

			public ActivationSession(ulong machineId, byte[] requestPayload, Guid productId, int maxAgeSeconds, string serverAddress, int licenseType, HardwareIdentifier.LicenseInfo license, ILicenseService channel, ChannelFactory<ILicenseService> channelFactory)
			{
				this.MachineId = machineId;
				this.RequestPayload = requestPayload;
				this.ProductId = productId;
				this.MaxAgeSeconds = maxAgeSeconds;
				this.ServerAddress = serverAddress;
				this.LicenseType = licenseType;
				this.License = license;
				this.Channel = channel;
				// LastVerified starts at construction, so the first MaxAgeSeconds count from when
				// the session is created.
				this.LastVerified = DateTime.Now;
				this.ServiceChannelFactory = channelFactory;
			}

			public void DisposeTimer()
			{
				if (this.HeartbeatTimer != null)
				{
					try
					{
						// Change(-1, -1) means Timeout.Infinite for both times and halts further
						// callbacks before Dispose. If either call throws, the error is swallowed
						// and the field keeps its timer.
						this.HeartbeatTimer.Change(-1, -1);
						this.HeartbeatTimer.Dispose();
						this.HeartbeatTimer = null;
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// A faulted channel is aborted, because Close would throw on it. If Close throws
			/// anyway, the channel is aborted. In every case Channel ends as null so the next
			/// validation reopens it.
			/// </summary>
			internal void CloseServiceChannel()
			{
				try
				{
					IChannel channel = null;
					try
					{
						try
						{
							if (this.Channel != null)
							{
								channel = (IChannel)this.Channel;
								if (channel.State != CommunicationState.Faulted)
								{
									channel.Close();
								}
								else
								{
									channel.Abort();
								}
							}
						}
						catch
						{
							if (channel != null)
							{
								channel.Abort();
							}
						}
					}
					finally
					{
						this.Channel = null;
					}
				}
				catch
				{
				}
				finally
				{
					this.Channel = null;
				}
			}

			/// <summary>
			/// First tries the stored factory. If that throws, it builds a new factory from Binding
			/// and Endpoint, adding the Windows credential when one is set. If both fail, Channel
			/// keeps its previous value.
			/// </summary>
			internal void OpenChannel()
			{
				this.IsReconnecting = true;
				try
				{
					this.Channel = this.ServiceChannelFactory.CreateChannel();
				}
				catch
				{
					try
					{
						ChannelFactory<ILicenseService> channelFactory = new ChannelFactory<ILicenseService>(this.Binding, new EndpointAddress(new Uri(this.Endpoint)));
						if (this.Credential != null)
						{
							channelFactory.Credentials.Windows.ClientCredential = this.Credential;
						}
						this.ServiceChannelFactory = channelFactory;
						this.Channel = this.ServiceChannelFactory.CreateChannel();
					}
					catch
					{
					}
				}
				this.IsReconnecting = false;
			}

			/// <summary>
			/// Passes state unchanged to each session's ValidateWithServer while holding the
			/// registry lock.
			/// </summary>
			internal static void NotifyAllSessions(object state)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					// A snapshot: a session whose time is up ends itself and leaves Sessions.
					foreach (KeyValuePair<string, HardwareIdentifier.ActivationSession> keyValuePair in new List<KeyValuePair<string, HardwareIdentifier.ActivationSession>>(HardwareIdentifier.ActivationSession.Sessions))
					{
						keyValuePair.Value.ValidateWithServer(state);
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			internal static void NotifySession(object state, string sessionId)
			{
				bool flag = false;
				try
				{
					Monitor.Enter(HardwareIdentifier.ActivationSession.Sessions, ref flag);
					if (HardwareIdentifier.ActivationSession.Sessions.ContainsKey(sessionId))
					{
						HardwareIdentifier.ActivationSession.Sessions[sessionId].ValidateWithServer(state);
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(HardwareIdentifier.ActivationSession.Sessions);
					}
				}
			}

			/// <summary>
			/// Sends one request when a channel is available and then always runs the age test. An
			/// unreachable server therefore still leads to expiry after MaxAgeSeconds.
			/// </summary>
			internal void ValidateWithServer(object state)
			{
				if (this.IsReconnecting)
				{
					return;
				}
				if (this.Channel == null)
				{
					this.OpenChannel();
				}
				if (this.Channel != null)
				{
					try
					{
						byte[] machineBytes = BitConverter.GetBytes(this.MachineId);
						RandomNumberGenerator random = RandomNumberGenerator.Create();
						byte[] nonce = new byte[8];
						random.GetBytes(nonce);
						byte[] request = new byte[33 + this.RequestPayload.Length];
						// Only a boxed true selects command 2. False, null or any non-bool state
						// sends command 1.
						if (state is bool && (bool)state)
						{
							request[0] = 2;
						}
						else
						{
							request[0] = 1;
						}
						Array.Copy(machineBytes, 0, request, 1, 8);
						Array.Copy(nonce, 0, request, 9, 8);
						Array.Copy(this.ProductId.ToByteArray(), 0, request, 17, 16);
						Array.Copy(this.RequestPayload, 0, request, 33, this.RequestPayload.Length);
						byte[] response = this.Channel.Validate(request);
						if (response != null && response.Length >= 8)
						{
							byte[] signedData = response;
							if (HardwareIdentifier.LicenseInfo.VerifyLicense(signedData))
							{
								MemoryStream input = new MemoryStream(signedData);
								BinaryReader binaryReader = new BinaryReader(input);
								input.Position = 0L;
								// Reply layout: a 4-byte length N, then N signature bytes, then
								// the content. For a 100-byte reply with N = 64, the content is
								// 100 - 4 - 64 = 32 bytes.
								int count = binaryReader.ReadInt32();
								byte[] signature = binaryReader.ReadBytes(count);
								byte[] content = binaryReader.ReadBytes((int)(input.Length - 4L - (long)signature.Length));
								binaryReader.Close();
								// Content bytes 0-7 must equal the nonce and bytes 8-23 must equal
								// the product GUID. Otherwise LastVerified stays unchanged.
								if (HardwareIdentifier.MatchBytesAt(nonce, content, 0, 0, 8) && HardwareIdentifier.MatchBytesAt(this.ProductId.ToByteArray(), content, 0, 8, 16))
								{
									this.LastVerified = DateTime.Now;
								}
							}
						}
					}
					catch
					{
						// After any failure the channel is closed and reopened so the next tick
						// starts on a fresh one. LastVerified is not advanced.
						try
						{
							this.CloseServiceChannel();
						}
						catch
						{
						}
						try
						{
							this.OpenChannel();
						}
						catch
						{
						}
					}
				}
				if ((DateTime.Now - this.LastVerified).TotalSeconds > (double)this.MaxAgeSeconds)
				{
					if (LicenseRuntime.RuntimeSession.GetInstance().SuppressNotifications)
					{
						LicenseRuntime.RuntimeSession.GetInstance().Status = LicenseRuntime.LicenseStatus.Expired;
					}
					else
					{
						if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.HDD)
						{
							LicenseRuntime.RuntimeSession.GetInstance().ShowStatus(LicenseRuntime.LicenseStatus.Expired);
						}
						if (LicenseRuntime.RuntimeSession.GetInstance().GetUsageMode() == LicenseRuntime.UsageMode.ExternalAssembly)
						{
							LicenseRuntime.RuntimeSession.GetInstance().RaiseStatus(LicenseRuntime.LicenseStatus.Expired);
						}
					}
					this.DisposeTimer();
					// Ends this session's runtime entry and the global runtime session, then
					// reports the license.
					LicenseRuntime.RuntimeSession.EndSession(this.SessionId);
					LicenseRuntime.RuntimeSession.EndSession();
					HardwareIdentifier.ActivationSession.ReportLicenseInvalid(this.License);
				}
			}
		}

		/// <summary>
		/// Holds two integer counters that an ExpiryWatcher keeps in its Counters field.
		/// </summary>
		private class ExecutionCounter
		{
			internal int PendingCount;

			internal int FailureCount;
		}

		private partial class ExpiryWatcher
		{
			public ExpiryWatcher(HardwareIdentifier.LicenseInfo license, Assembly hostAssembly)
			{
				this.HostAssembly = hostAssembly;
				this.License = license;
			}

			/// <summary>
			/// Disposes the timer if there is one, and clears the static Current even when this
			/// instance is not the one stored there.
			/// </summary>
			public void Dispose2()
			{
				if (this.CheckTimer != null)
				{
					this.CheckTimer.Dispose();
				}
				HardwareIdentifier.ExpiryWatcher.Current = null;
			}

			/// <summary>
			/// A single static slot for the watcher, which Dispose2 resets to null.
			/// </summary>
			internal static HardwareIdentifier.ExpiryWatcher Current;

			internal System.Threading.Timer CheckTimer;

			internal HardwareIdentifier.ExecutionCounter Counters;

			private bool IsRunning;

			private HardwareIdentifier.LicenseInfo License;

			private Assembly HostAssembly;
		}
	}
}
