/*
 * Sends a batch of files to a relay over HTTP. Eligibility comes first: a daily admission check, a
 * capability check against /version, then per-target limits. CreateAsync then gets a remote batch
 * id, UploadAsync posts each item as multipart form data, and CommitAsync completes the batch;
 * Lookup, AccountHistory, Recall and Cancel support recovery. Each request is built inside
 * Control.Invoke, which runs Check(ct) first, and each response is read with a byte cap.
 * Subclasses can change Prefix, ConfigureRequest and several virtual steps.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;
namespace VellaTor.Launcher.Cross.Services; internal partial class OwnBatchTransferClient:IBatchTransferClient { protected readonly string BaseUrl; protected readonly ManualTransferControl Control; protected readonly Action<CancellationToken> Check; protected virtual string Prefix=>"/manual-transfer-batches"; internal OwnBatchTransferClient(string baseUrl,ManualTransferControl control,Action<CancellationToken> check){BaseUrl=baseUrl.TrimEnd('/');Control=control;Check=check;}
 /// <summary>
 /// Admission, both capabilities and the target list are checked in that order. The target is the
 /// entry whose string id equals Destination.Id, and its batchModes must include
 /// manual-transfer-batch-v1. A missing limit field (KeyNotFoundException), a wrong JSON kind
 /// (InvalidOperationException) or an unreadable number (FormatException) is rethrown as
 /// InvalidDataException.
 /// </summary>
 public virtual async Task<BatchSendLimits> CheckEligibilityAsync(BatchSendOperationSnapshot operation,CancellationToken ct){await CheckDailyAdmissionAsync(operation,ct);await RequireCapabilitiesAsync(["manual-transfer-batch-v1","manual-transfer-batch-recovery-v1"],ct);var root=await RequestJsonAsync(HttpMethod.Get,Prefix+"/targets",null,ct);try{JsonElement devices;if(!root.TryGetProperty("targets",out devices)||devices.ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Invalid target list.");var target=devices.EnumerateArray().FirstOrDefault(item=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty("id",out var id)&&id.ValueKind==JsonValueKind.String&&id.GetString()==operation.Destination.Id);if(target.ValueKind!=JsonValueKind.Object)throw new ManualTransferE2eException("batch_target_unavailable");JsonElement caps;if(!target.TryGetProperty("batchModes",out caps)||caps.ValueKind!=JsonValueKind.Array||!caps.EnumerateArray().Any(item=>item.ValueKind==JsonValueKind.String&&item.GetString()=="manual-transfer-batch-v1"))throw new ManualTransferE2eException("batch_target_unsupported");return new(target.GetProperty("maxItems").GetInt32(),target.GetProperty("maxUploadBytes").GetInt64(),target.GetProperty("maxBatchBytes").GetInt64());}catch(Exception ex) when(ex is KeyNotFoundException or InvalidOperationException or FormatException){throw new InvalidDataException("Invalid target limits.",ex);}}
 /// <summary>
 /// A refusal from TransferSendAdmission, checked against the item count, is raised as an HTTP 409
 /// Conflict carrying the refusal code; Check(ct) runs only after the awaited check passes.
 /// </summary>
 protected async Task CheckDailyAdmissionAsync(BatchSendOperationSnapshot operation,CancellationToken ct){var refusal=await TransferSendAdmission.CheckAsync(Control,BaseUrl,operation.Items.Count,ct);if(refusal!=null)throw new ManualTransferE2eHttpException(HttpStatusCode.Conflict,refusal.Code,false,false);Check(ct);}
 /// <summary>
 /// Each listed feature must be advertised in the raw /version JSON text; a single missing one
 /// fails the whole check.
 /// </summary>
 protected async Task RequireCapabilitiesAsync(IReadOnlyList<string> capabilities,CancellationToken ct){var version=await RequestJsonAsync(HttpMethod.Get,"/version",null,ct);var body=version.GetRawText();if(capabilities.Any(feature=>!ContactWireCapabilities.Advertises(body,feature)))throw new ManualTransferE2eException("batch_relay_upgrade_required");}
 public async Task<ManualBatchRecoveryHistoryPage> AccountHistoryAsync(string? cursor,CancellationToken ct)
 {
  // The path is fixed here rather than built from Prefix; because it contains "/history?", the
  // response may be up to 16777216 bytes.
  var value=await RequestJsonAsync(HttpMethod.Get,"/manual-transfer-batches/history?limit=100"+(cursor==null?"":"&cursor="+Uri.EscapeDataString(cursor)),null,ct);
  var page=value.Deserialize<ManualBatchRecoveryHistoryPage>(ManualTransferE2eProtocol.Json)??throw new InvalidDataException("Invalid account history.");
  // The page must match the requested limit: at most 100 batches, none null, and each with
  // non-null slots numbering at most 100.
  if(page.Batches==null||page.Batches.Count>100||page.Batches.Any(batch=>batch==null||batch.Slots==null||batch.Slots.Count>100))throw new InvalidDataException("Account history limit exceeded.");
  return page;
 }
 public async Task<ManualBatchRecoveryLookup> LookupAsync(BatchSendOperationSnapshot operation,CancellationToken ct)
 {
  // The client batch id is escaped, and the "/lookup?" path caps the response at 262144 bytes.
  var value=await RequestJsonAsync(HttpMethod.Get,Prefix+"/lookup?clientBatchId="+Uri.EscapeDataString(operation.ClientBatchId),null,ct);
  var lookup=value.Deserialize<ManualBatchRecoveryLookup>(ManualTransferE2eProtocol.Json)??throw new InvalidDataException("Invalid lookup response.");
  // Null slots, a null slot list or more than 100 slots reject the whole lookup.
  if(lookup.Slots==null||lookup.Slots.Count>100||lookup.Slots.Any(slot=>slot==null))throw new InvalidDataException("Invalid lookup slots.");
  return lookup;
 }
 /// <summary>
 /// The flag becomes true only once RequestJsonAsync has finished building the request.
 /// Cancellation before that means the create never left the client, so
 /// BatchCreateNotDispatchedException lets callers tell this case apart. The id is read from "id"
 /// or else "batchId" and normalised by ManualTransferE2eProtocol.Id.
 /// </summary>
 public async Task<string> CreateAsync(BatchSendOperationSnapshot operation,CancellationToken ct){var requestMayHaveEscaped=false;try{var root=await RequestJsonAsync(HttpMethod.Post,Prefix,operation.CreateBody,ct,()=>requestMayHaveEscaped=true);JsonElement value;if((!root.TryGetProperty("id",out value)&&!root.TryGetProperty("batchId",out value))||value.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Invalid create identifier.");return ManualTransferE2eProtocol.Id(value.GetString()??"");}catch(OperationCanceledException ex) when(ct.IsCancellationRequested&&!requestMayHaveEscaped){throw new BatchCreateNotDispatchedException(ex,ct);}}
 public virtual async Task<string?> UploadAsync(BatchSendOperationSnapshot operation,BatchSendItem item,IProgress<UploadByteProgress>? progress,CancellationToken ct)
 {
  // The envelope must be present and deserialise, because its Admission value becomes a request
  // header.
  var envelope=(item.Envelope==null?null:JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(item.Envelope.Value,ManualTransferE2eProtocol.Json))??throw new InvalidDataException("Missing envelope.");
  // If building the form throws, the form and stream are disposed here; otherwise the request owns
  // them. Progress reports 0 before sending, running counts through ProgressStreamContent, and the
  // full WireLength only after the response (capped at 65536 bytes) is read. Returns the response
  // "id", or null if it is absent.
  using var response=await Control.Invoke(()=>{Check(ct);var stream=OpenPayload(item);var form=new MultipartFormDataContent();try{progress?.Report(new UploadByteProgress(0,item.WireLength!.Value));form.Add(progress==null?new StreamContent(stream):new ProgressStreamContent(stream,item.WireLength.Value,sent=>progress.Report(new UploadByteProgress(sent,item.WireLength.Value))),"file",item.LogicalFileName);form.Add(new StringContent(operation.Destination.Id),"receiverDeviceId");form.Add(new StringContent(operation.ClientBatchId),"clientBatchId");form.Add(new StringContent(item.Index.ToString(CultureInfo.InvariantCulture)),"batchIndex");form.Add(new StringContent(item.ClientTransferId),"clientTransferId");form.Add(new StringContent(item.Envelope!.Value.GetRawText(),Encoding.UTF8,"application/json"),"e2e");var request=new HttpRequestMessage(HttpMethod.Post,BaseUrl+Prefix+"/"+operation.RemoteBatchId+"/items/"+item.Index){Content=form,Headers={{"X-VellaTor-Manual-E2E","1"},{"X-VellaTor-Manual-Admission",ManualTransferE2eProtocol.Header(envelope.Admission)}}};return request;}catch{form.Dispose();stream.Dispose();throw;}},ct);var value=await ReadResponseAsync(response,ct,65536);progress?.Report(new UploadByteProgress(item.WireLength!.Value,item.WireLength.Value));return value.TryGetProperty("id",out var id)?id.GetString():null;
 }
 protected static FileStream OpenPayload(BatchSendItem item)
 {
  // A missing path or a path that is a link is rejected before the file is opened.
  if(item.PreparedPayloadRef==null||new FileInfo(item.PreparedPayloadRef).LinkTarget!=null)throw new IOException("Prepared payload unavailable.");
  var stream=new FileStream(item.PreparedPayloadRef,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
  // The file must still be exactly WireLength bytes; for example, with WireLength 1000, a 999-byte
  // file is disposed and refused, and a null WireLength also fails.
  if(stream.Length!=item.WireLength)
  {
   stream.Dispose();
   throw new IOException("Prepared payload changed.");
  }
  return stream;
 }
 /// <summary>
 /// Only errors matter here; the parsed response body is discarded.
 /// </summary>
 public virtual async Task CommitAsync(BatchSendOperationSnapshot operation,CancellationToken ct)=>await RequestJsonAsync(HttpMethod.Post,Prefix+"/"+operation.RemoteBatchId+"/commit",null,ct);
 /// <summary>
 /// Without a relay id this throws before any request is made.
 /// </summary>
 public Task RecallAsync(BatchSendOperationSnapshot operation,CancellationToken ct)=>RecallRemoteAsync(operation.RemoteBatchId??throw new InvalidOperationException("The batch has no relay id."),operation.ManifestIdentity,ct);
 /// <summary>
 /// The id is URL-escaped before it is placed in the path.
 /// </summary>
 public virtual async Task RecallRemoteAsync(string remoteBatchId,string? manifestIdentity=null,CancellationToken cancellationToken=default)=>await RequestJsonAsync(HttpMethod.Post,Prefix+"/"+Uri.EscapeDataString(remoteBatchId)+"/recall",null,cancellationToken);
 /// <summary>
 /// Cancelling a batch sends DELETE to the batch path; the response body is discarded.
 /// </summary>
 public async Task CancelAsync(BatchSendOperationSnapshot operation,CancellationToken ct)=>await RequestJsonAsync(HttpMethod.Delete,Prefix+"/"+operation.RemoteBatchId,null,ct);
 /// <summary>
 /// Runs after the request is created and before the E2E header and body are added.
 /// </summary>
 protected virtual void ConfigureRequest(HttpRequestMessage request,string path){}
 protected async Task<JsonElement> RequestJsonAsync(HttpMethod method,string path,JsonElement? body,CancellationToken ct,Action? markRequestMayHaveEscaped=null)
 {
  // Contact-batch paths get E2E header version 2 and manual-transfer-batch paths version 1. A
  // serialised body over 1048576 bytes (base prefix) or 4194304 bytes (other prefixes) throws
  // before anything is sent. The escape marker runs last, so earlier failures leave it unset.
  using var response=await Control.Invoke(()=>{Check(ct);var request=new HttpRequestMessage(method,BaseUrl+path);ConfigureRequest(request,path);if(path.StartsWith("/manual-transfer-contact-batches/v1",StringComparison.Ordinal))request.Headers.Add("X-VellaTor-Manual-E2E","2");else if(path.StartsWith("/manual-transfer-batches",StringComparison.Ordinal))request.Headers.Add("X-VellaTor-Manual-E2E","1");if(body!=null){var bytes=JsonSerializer.SerializeToUtf8Bytes(body);if(bytes.Length>(Prefix=="/manual-transfer-batches"?1048576:4194304))throw new InvalidDataException("Metadata limit exceeded.");request.Content=new ByteArrayContent(bytes);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}markRequestMayHaveEscaped?.Invoke();return request;},ct);
  // Setting the marker again after a response guarantees it is true whenever the server replied.
  markRequestMayHaveEscaped?.Invoke();
  // Picks the response cap from the path. For example, Prefix+"/targets" gets 262144 bytes;
  // unmatched paths get 4194304 under the contact prefix and 65536 otherwise.
  return await ReadResponseAsync(response,ct,path.Contains("/history?",StringComparison.Ordinal)||path.Contains("/sent?",StringComparison.Ordinal)?16777216:path.Contains("/lookup?",StringComparison.Ordinal)?262144:path=="/version"?65536:path.EndsWith("/targets",StringComparison.Ordinal)?262144:Prefix=="/manual-transfer-contact-batches/v1"?4194304:65536);
 }
 /// <summary>
 /// Overridable hook that by default defers to the shared backpressure parser.
 /// </summary>
 protected virtual string? ReadRelayBackpressureCode(HttpStatusCode status,JsonElement body)=>ManualTransferE2eHttpException.ReadRelayBackpressureCode(status,body);
}
