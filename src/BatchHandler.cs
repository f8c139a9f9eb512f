/*
 * Collects OrganizationRequests and sends them to one IOrganizationService as ExecuteMultiple
 * batches. Add queues a request and flushes the shared pending list once it reaches BatchSize, and
 * Finish and Dispose flush what is left. ExecuteBatch sends the batch, raises BatchSentEvent and
 * clears the queue. On email faults with one specific error code, it strips messageid from the
 * matching requests and sends them again. Failed calls are retried after reauthentication or after
 * HandleWaiting sleeps, until ErrorCount reaches the limit and the exception is rethrown.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CrmToOnlineExecutable
{
	/// <summary>
	/// Manages OrganizationRequests and batches them for ExecuteMultiple on a specified IOrganizationService instance.
	/// </summary>
	public class BatchHandler : IDisposable
	{

		/// <summary>
		/// Pending queue: Add fills it, ExecuteBatch receives this same list, clears it after a
		/// send and requeues corrected email requests into it.
		/// </summary>
		private readonly List<OrganizationRequest> _organizationRequests = new List<OrganizationRequest>();
		public readonly int BatchSize;
		private IOrganizationService _service;
		/// <summary>
		/// Failed attempts for the batch being sent; checked by HandleWaiting and reset after a
		/// completed send, in Finish and when HandleWaiting gives up.
		/// </summary>
		public int ErrorCount;
		/// <summary>
		/// Holds the first entity name seen, since it is assigned only while still empty; a
		/// differing _currentEntity resets the splitting state.
		/// </summary>
		private string _lastEntity = string.Empty;
		private string _currentEntity = string.Empty;
		private bool _loopDupKeyError = false;
		private int _tmpBatchSize;
		private bool _holdSplitting = false;
		private bool _reverseSplitting;
		private int _testCounterTimeout;
		private Stopwatch watch = new Stopwatch();
		public Tools Tools;
		List<OrganizationRequest> _tmpRequests = new List<OrganizationRequest>();

		public delegate void SendBatchHandler(BatchHandler sender, SendBatchEventArgs args);

		public event SendBatchHandler BatchSentEvent;

		/// <summary>
		/// Gets the count of outstanding requests.
		/// </summary>
		public int Count
		{
			get { return _organizationRequests.Count; }
		}

		public BatchHandler(IOrganizationService service, Tools tools)
			: this(service, tools, tools.Configuration.BatchSize)
		{ }

		public BatchHandler(IOrganizationService service, Tools tools, int batchSize)
		{
			Tools = tools;
			_service = service;
			BatchSize = batchSize;
		}

		private void RaiseBatchSentEvent(ExecuteMultipleRequest request, ExecuteMultipleResponse response)
		{
			BatchSentEvent?.Invoke(this, new SendBatchEventArgs(request, response));
		}

		/// <summary>
		/// Adds an OrganizationRequest to the batch.
		/// </summary>
		/// <param name="request">The request to batch.</param>
		public void Add(OrganizationRequest request, Entity targetEntity)
		{
			_organizationRequests.Add(request);
			// With BatchSize 100, the 100th Add sends all 100 requests and leaves the queue empty
			// again.
			if (Count >= BatchSize)
			{
				ExecuteBatch(_organizationRequests, targetEntity);
			}
		}

		/// <summary>
		/// Adds an OrganizationRequest to the batch.
		/// </summary>
		/// <param name="request">The request to batch.</param>
		public void Add(OrganizationRequest request)
		{
			_organizationRequests.Add(request);
			if (Count >= BatchSize)
			{
				ExecuteBatch(_organizationRequests, null);
			}
		}

		/// <summary>
		/// if this function is called the request is executed when the required amount of tasks is reached
		/// </summary>
		/// <param name="targetEntity"></param>
		public void Finish(Entity targetEntity)
		{
			if (Count > 0)
			{
				if (Count <= BatchSize)
				{
					// Starts the last send with a clean error count so earlier failures do not
					// shorten its retry budget in HandleWaiting.
					ErrorCount = 0;
					ExecuteBatch(_organizationRequests, targetEntity);
				}
			}
		}

		/// <summary>
		/// if this function is called the request is executed when the required amount of tasks is reached
		/// </summary>
		public void Finish()
		{
			if (Count > 0)
			{
				if (Count <= BatchSize)
				{
					ErrorCount = 0;
					ExecuteBatch(_organizationRequests, null);
				}
			}
		}

		/// <summary>
		/// Executes any outstanding OrganizationRequests and disposes.
		/// </summary>
		public void Dispose()
		{
			// Flushes the remaining queue like Finish, but keeps the current ErrorCount.
			if (Count > 0)
			{
				if (Count <= BatchSize)
				{
					ExecuteBatch(_organizationRequests, null);
				}
			}
		}

		/// <summary>
		/// Executes any outstanding OrganizationRequests and disposes.
		/// </summary>
		public void Dispose(Entity targetEntity)
		{
			if (Count > 0)
			{
				if (Count <= BatchSize)
				{
					ExecuteBatch(_organizationRequests, targetEntity);
				}
			}
		}

		/// <summary>
		/// Executes any outstanding OrganizationRequests.
		/// </summary>
		public void ExecuteBatch(IEnumerable<OrganizationRequest> requests, Entity targetEntity)
		{
			// A null target yields an empty name and skips the tracking below; a name different
			// from _lastEntity resets _holdSplitting and _tmpBatchSize.
			_currentEntity = targetEntity != null ? targetEntity.LogicalName : string.Empty;
			if (_currentEntity != string.Empty)
			{
				if (_currentEntity != _lastEntity)
				{
					if (_lastEntity == string.Empty)
					{
						_lastEntity = _currentEntity;
					}

					_holdSplitting = false;
					_tmpBatchSize = 0;
				}
			}

			Tools.TracelogWrite("Start Execute Batch", Tracing.FunctionCalls);
			if (_currentEntity != string.Empty)
			{
				Tools.TracelogWrite("Entity: " + _currentEntity, Tracing.FunctionCalls);
			}
			// ContinueOnError lets the server go on past failed items, and ReturnResponses returns
			// per-item responses whose faults are inspected below.
			var requestWithResults = new ExecuteMultipleRequest
			{
				Settings = new ExecuteMultipleSettings
				{
					ContinueOnError = true,
					ReturnResponses = true
				},
				Requests = new OrganizationRequestCollection()
			};
			Tools.TracelogWrite("Add Requests to ExecuteMultipleRequest", Tracing.ServerCalls);
			// The requests are added into this collection, so clearing the pending list after the
			// call does not empty the batch that was sent.
			requestWithResults.Requests.AddRange(requests);

			try
			{
				Tools.TracelogWrite("ExecuteMultipleRequest: started", Tracing.ServerCalls);
				ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)_service.Execute(requestWithResults);
				Tools.TracelogWrite("ExecuteMultipleRequest: completed", Tracing.ServerCalls);

				RaiseBatchSentEvent(requestWithResults, responseWithResults);

				_organizationRequests.Clear();

				// IsFaulted means at least one item failed; only email items with the error code
				// checked below are retried.
				if (responseWithResults.IsFaulted)
				{
					Tools.TracelogWrite("Error in ExecuteMultipleResponse found", Tracing.ServerCalls);
					SendBatchEventArgs args = new SendBatchEventArgs(requestWithResults, responseWithResults);
					bool retry = false;

					//Dublicated records (specific for email) --> Update via Batch executing again
					foreach (var responseErrors in args.Responses.Where(r => r.Fault != null)
						.Where(r => r.ItemReference?.LogicalName == "email")
						.Where(r => r.Fault.ErrorCode == -2147220937))
					{
						if (responseErrors.ItemReference.LogicalName == "email" &&
							responseErrors.Fault.ErrorCode == -2147220937)
						{
							Tools.TracelogWrite("Entity is email (Guid: " + responseErrors.ItemReference.Id + ") and Error is: " + responseErrors.Fault.Message, Tracing.ServerCalls);
							Guid emailId = responseErrors.ItemReference.Id;

							// On the first pass, each request whose Target is the failed email
							// loses its messageid and is queued again; requests without that field
							// are not requeued.
							if (!_loopDupKeyError)
							{
								foreach (OrganizationRequest request in requestWithResults.Requests)
								{
									// Requests without an Entity target (e.g. SetStateRequest) are skipped.
									if (!(request.Parameters.Contains("Target") && request.Parameters["Target"] is Entity email))
									{
										continue;
									}
									//Entity id is single. Change record by removing field 'messageid'. Then update.
									if (emailId == email.Id)
									{
										if (email.Contains("messageid"))
										{
											Tools.TracelogWrite("Field 'messageid' found. Field will be removed.", Tracing.ServerCalls);
											email.Attributes.Remove("messageid");

											retry = true;

											request.Parameters["Target"] = email;
											_organizationRequests.Add(request);
										}
									}
								}
								if (retry)
								{
									// The flag makes a duplicate fault in the nested send only get
									// logged; the nested call passes no entity and resets the flag
									// at its end.
									_loopDupKeyError = true;
									Tools.TracelogWrite("Executing Batch a secound time.", Tracing.ServerCalls);
									ExecuteBatch(_organizationRequests);
									Tools.TracelogWrite("Batch completed. E-mail has been updated.", Tracing.ServerCalls);
								}
							}
							else
							{
								Tools.TracelogWrite("ExecuteMultipleRequest failed twice. Continue with next records.", Tracing.ServerCalls);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The service must be an OrganizationServiceProxy here or the cast throws; an
				// expired token is renewed and the batch retried without counting an error.
				OrganizationServiceProxy serviceProxy = (OrganizationServiceProxy)_service;
				if (serviceProxy.SecurityTokenResponse != null && serviceProxy.SecurityTokenResponse.Token.ValidTo <= DateTime.UtcNow)
				{
					Tools.TracelogWrite($"Token expired on {serviceProxy.SecurityTokenResponse.Token.ValidTo:s} - Authenticating (batch execute)", Tracing.ServerCalls);

					serviceProxy.Authenticate();
					_service = serviceProxy;

					Tools.TracelogWrite($"Authenticated (batch execute) - new Expiration {serviceProxy.SecurityTokenResponse.Token.ValidTo:s}", Tracing.ServerCalls);
				}
				else
				{
					Tools.TracelogWrite($"Token does not expire until {serviceProxy.SecurityTokenResponse?.Token.ValidTo.ToString("s") ?? "n/a"}", Tracing.ServerCalls);
					// Other failures count toward the limit; HandleWaiting returns false once it
					// is hit, and the bare throw rethrows the original exception.
					ErrorCount++;

					if (!HandleWaiting(ex, requests)) throw;
				}
				// Both branches retry the same requests recursively, so each retry adds a stack
				// frame until a send succeeds or the limit rethrows.
				ExecuteBatch(requests, targetEntity);
			}
			// Reached after a finished send, including when a recursive retry returns; it resets
			// the error count and the duplicate-email guard.
			_holdSplitting = true;
			ErrorCount = 0;
			_loopDupKeyError = false;
		}

		public void ExecuteBatch(IEnumerable<OrganizationRequest> requests)
		{
			ExecuteBatch(requests, null);
		}

		public bool HandleWaiting(Exception ex, IEnumerable<OrganizationRequest> requests)
		{
			// BreakTime is in minutes, so 10 gives 600000 ms for the sleep below; the failure
			// limit is ExceptionBreak times 3, so 2 gives 6 attempts.
			var milliseconds = TimeSpan.FromMinutes(Tools.Configuration.BreakTime).TotalMilliseconds;
			var maxErrors = Tools.Configuration.ExceptionBreak * 3;

			if (ErrorCount >= maxErrors)
			{
				Tools.TracelogWrite($"The same ExecuteMultipleRequest failed {ErrorCount} times within {Tools.Configuration.ExceptionBreak}h.", EntryType.Error, Tracing.ServerCalls);
				// Giving up drops the whole pending queue, and the false return makes ExecuteBatch
				// rethrow.
				_organizationRequests.Clear();
				ErrorCount = 0;
				return false;
			}
			while (ex != null)
			{

				Tools.TracelogWrite("Error while executing the ExecuteMultipleRequest. ", EntryType.Error, Tracing.ServerCalls);
				Tools.TracelogWrite("Error message: " + ex.Message, EntryType.Error, Tracing.ServerCalls);
				Tools.TracelogWrite($"Stacktrace: {ex.StackTrace}", EntryType.Error, Tracing.ServerCalls);
				Tools.TracelogWrite($"Type: {ex.GetType()}", EntryType.Error, Tracing.ServerCalls);
				ex = ex.InnerException;
			}

			Tools.TracelogWrite("Application will sleep for 10min and then execute the ExecuteMultipleRequest again.", EntryType.Error, Tracing.ServerCalls);
			Tools.TracelogWrite("Requests to Execute: " + requests.Count(), EntryType.Error, Tracing.ServerCalls);
			int intRequests = 1;
			foreach (var request in requests)
			{
				Tools.TracelogWrite(intRequests + ". Request", EntryType.Error, Tracing.ServerCalls);
				Tools.TracelogWrite("- RequestName: " + request.RequestName, EntryType.Error, Tracing.ServerCalls);
				intRequests++;
			}
			// Blocks the calling thread for the configured break before ExecuteBatch retries.
			System.Threading.Thread.Sleep((int)milliseconds);
			return true;
		}
	}
}
