/*
 * Talks to a lighting controller's JSON management API under /api/v1/ on one fixed IPv4 host and
 * port. Every call goes through RequestAsync, which limits time and response size, turns error
 * statuses into NodeApiException, and keeps a CSRF token. Responses and login set that token;
 * logout and Dispose clear it. When ExpectedNodeId is set, each non-GET request first fetches
 * /api/v1/info and refuses to write if the NodeId differs, and reads check the returned NodeId as
 * well. Config pushes are validated locally and guarded by a revision number, and firmware is
 * hash- and signature-checked before upload.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LedMatrixArtNetStudio.Core;
namespace LedMatrixArtNetStudio.ArtNet; public sealed class NodeManagementClient:IDisposable{readonly HttpClient http;readonly bool ownsHttp;readonly Uri endpoint;string? csrfToken;public Guid? ExpectedNodeId{get;set;}public TimeSpan RequestTimeout{get;set;}=TimeSpan.FromSeconds(2);public NodeManagementClient(string ip,int port=8080,bool https=false,HttpClient? http=null){if(!IPAddress.TryParse(ip,out var addr)||addr.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||port is<1 or>65535)throw new ArgumentException("IPv4 cím és érvényes management port szükséges.");endpoint=new UriBuilder(https?"https":"http",addr.ToString(),port).Uri;ownsHttp=http is null;this.http=http??new(new HttpClientHandler{UseCookies=true,CookieContainer=new(),AllowAutoRedirect=false}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};}
 Uri Route(string path){if(!path.StartsWith("/api/v1/",StringComparison.Ordinal)||path.Contains("..")||path.Contains('\\')||path.Contains('?')||path.Contains('#'))throw new ArgumentException("Az extension endpoint az /api/v1/ alatt legyen.");return new Uri(endpoint,path);}
 /// <summary>
 /// GETs skip the identity check because GetInfoAsync itself calls here, so every write costs one
 /// extra GET. The CSRF header is sent only on non-GETs, and any token in a response header
 /// replaces the stored one, even on failure. The linked timeout covers headers and body. Reading
 /// stops above 1 MiB: 1,048,000 buffered bytes plus an 8,192-byte chunk exceeds 1,048,576 and
 /// throws. A 409 status defaults the code to REVISION_CONFLICT, and an error object with code or
 /// message overrides it; a body that is not JSON keeps the defaults. An empty or JSON-null success
 /// body throws.
 /// </summary>
 async Task<T> RequestAsync<T>(HttpMethod method,string path,object? body,CancellationToken token,HttpContent? content=null,TimeSpan? timeout=null){if(method!=HttpMethod.Get&&ExpectedNodeId is {} expected&&(await GetInfoAsync(token)).NodeId!=expected)throw new InvalidDataException("NodeId eltérés: írás tiltva a másik hardveren.");using var request=new HttpRequestMessage(method,Route(path));request.Content=content??(body is null?null:new StringContent(JsonSerializer.Serialize(body,NodeJson.Options),Encoding.UTF8,"application/json"));if(method!=HttpMethod.Get&&csrfToken is not null)request.Headers.Add("X-CSRF-Token",csrfToken);using var limit=CancellationTokenSource.CreateLinkedTokenSource(token);limit.CancelAfter(timeout??RequestTimeout);using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,limit.Token).ConfigureAwait(false);if(response.Headers.TryGetValues("X-CSRF-Token",out var values))csrfToken=values.FirstOrDefault();using var stream=await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);using var buffer=new MemoryStream();byte[] chunk=new byte[8192];int n;while((n=await stream.ReadAsync(chunk,limit.Token).ConfigureAwait(false))>0){if(buffer.Length+n>1024*1024)throw new InvalidDataException("Túl nagy management válasz.");buffer.Write(chunk,0,n);}var bytes=buffer.ToArray();if(!response.IsSuccessStatusCode){var code=response.StatusCode==HttpStatusCode.Conflict?"REVISION_CONFLICT":response.StatusCode.ToString();var msg=$"Node API: {(int)response.StatusCode} {code}";try{using var doc=JsonDocument.Parse(bytes);if(doc.RootElement.TryGetProperty("error",out var err)){if(err.TryGetProperty("code",out var ec))code=ec.GetString()??code;if(err.TryGetProperty("message",out var em))msg=em.GetString()??msg;}}catch(JsonException){}throw new NodeApiException(response.StatusCode,code,msg);}if(bytes.Length==0)throw new InvalidDataException("Üres management válasz.");return JsonSerializer.Deserialize<T>(bytes,NodeJson.Options)??throw new InvalidDataException("Üres JSON management válasz.");}
 /// <summary>
 /// Only API version 1, a non-empty NodeId, exactly 4 or 16 outputs and a port in 1–65535 are
 /// accepted, and these checks run before the comparison with ExpectedNodeId.
 /// </summary>
 public async Task<NodeInfo> GetInfoAsync(CancellationToken token=default){var value=await RequestAsync<NodeInfo>(HttpMethod.Get,"/api/v1/info",null,token);if(value.ApiVersion!=1||value.NodeId==Guid.Empty||value.OutputCount is not(4 or 16)||value.ManagementPort is<1 or>65535)throw new InvalidDataException("Nem támogatott API / hibás node identitás vagy outputszám.");if(ExpectedNodeId is {} expected&&expected!=value.NodeId)throw new InvalidDataException("NodeId eltérés: másik hardver ezen az IP-n.");return value;}
 /// <summary>
 /// GET requests get no identity guard in RequestAsync, so an info call checks the unit first. The
 /// raw JsonElement confirms that revision and an outputs array exist. Each output is then
 /// deserialized, and its LogicalPixelCount and UniverseCount are compared with the JSON fields
 /// when those fields are present; any mismatch rejects the whole config.
 /// </summary>
 public async Task<NodeConfig> GetConfigAsync(CancellationToken token=default){if(ExpectedNodeId is not null)await GetInfoAsync(token);var root=await RequestAsync<JsonElement>(HttpMethod.Get,"/api/v1/config",null,token);if(!root.TryGetProperty("revision",out _)||!root.TryGetProperty("outputs",out var outputs)||outputs.ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Hiányos konfigurációválasz.");var config=JsonSerializer.Deserialize<NodeConfig>(root,NodeJson.Options)?? throw new InvalidDataException("Hiányzó konfiguráció.");foreach(var element in outputs.EnumerateArray()){var parsed=JsonSerializer.Deserialize<NodeOutputConfig>(element,NodeJson.Options)!;if((element.TryGetProperty("logicalPixelCount",out var pixels)&&pixels.GetInt32()!=parsed.LogicalPixelCount)||(element.TryGetProperty("universeCount",out var universe)&&universe.GetInt32()!=parsed.UniverseCount))throw new InvalidDataException("A node származtatott grouping/universe értékei eltérnek a szerződéstől.");}return config;}
 /// <summary>
 /// Status must report version 1, a non-empty NodeId and an Artnet section, and its NodeId must
 /// match ExpectedNodeId when one is set.
 /// </summary>
 public async Task<NodeStatus> GetStatusAsync(CancellationToken token=default){var value=await RequestAsync<NodeStatus>(HttpMethod.Get,"/api/v1/status",null,token);if(value.ApiVersion!=1||value.NodeId==Guid.Empty||value.Artnet is null)throw new InvalidDataException("Hibás node státusz/API verzió.");if(ExpectedNodeId is {} expected&&expected!=value.NodeId)throw new InvalidDataException("Státusz NodeId eltérés.");return value;}
 /// <summary>
 /// Only Error-severity findings from NodeConfiguration.Validate block the push, joined one per
 /// line. The PUT carries expectedRevision, and a 409 from the node surfaces as REVISION_CONFLICT.
 /// Success needs ok and a strictly greater revision: with expected 7, a returned 7 throws and a
 /// returned 8 passes.
 /// </summary>
 public async Task<NodeApplyResult> PushConfigAsync(NodeBinding node,uint expectedRevision,CancellationToken token=default){var errors=NodeConfiguration.Validate(node,30,true).Where(i=>i.Severity==Severity.Error).Select(i=>i.Message).ToArray();if(errors.Length>0)throw new ArgumentException(string.Join(Environment.NewLine,errors));var result=await RequestAsync<NodeApplyResult>(HttpMethod.Put,"/api/v1/config",new{expectedRevision,config=node.Config},token);if(!result.Ok||result.Revision<=expectedRevision)throw new InvalidDataException("Sikertelen vagy nem növekvő config revision.");return result;}
 /// <summary>
 /// Duration is clamped to 100–30000 ms, so 50 becomes 100 and 60000 becomes 30000.
 /// </summary>
 public Task<NodeApplyResult> IdentifyAsync(int durationMs=5000,CancellationToken token=default)=>ActionAsync("identify",new{durationMs=Math.Clamp(durationMs,100,30000)},token);
 /// <summary>
 /// The colour sent is always pure red (255, 0, 0); output and mode are passed on unchecked, and
 /// the duration is clamped as for identify.
 /// </summary>
 public Task<NodeApplyResult> TestAsync(int output,string mode,int durationMs=3000,CancellationToken token=default)=>ActionAsync("test",new{output,mode,r=255,g=0,b=0,durationMs=Math.Clamp(durationMs,100,30000)},token);
 /// <summary>
 /// Reboot and factory reset send an empty JSON object rather than no body.
 /// </summary>
 public Task<NodeApplyResult> RebootAsync(CancellationToken token=default)=>ActionAsync("reboot",new{},token);
 public Task<NodeApplyResult> FactoryResetAsync(CancellationToken token=default)=>ActionAsync("factory-reset",new{},token);
 /// <summary>
 /// The action name is one of the fixed literals above, and a reply with ok false becomes an
 /// exception.
 /// </summary>
 async Task<NodeApplyResult> ActionAsync(string action,object body,CancellationToken token){var result=await RequestAsync<NodeApplyResult>(HttpMethod.Post,$"/api/v1/{action}",body,token);if(!result.Ok)throw new InvalidDataException("A node nem fogadta el a műveletet.");return result;}
 /// <summary>
 /// A missing "ok" property throws InvalidDataException, and a non-boolean one makes GetBoolean
 /// throw. A csrfToken in the body overwrites any header token that RequestAsync stored for this
 /// same response.
 /// </summary>
 public async Task LoginAsync(string path,string password,CancellationToken token=default){var response=await RequestAsync<JsonElement>(HttpMethod.Post,path,new{password},token);if(!response.TryGetProperty("ok",out var ok)||!ok.GetBoolean())throw new InvalidDataException("Sikertelen node login.");if(response.TryGetProperty("csrfToken",out var c))csrfToken=c.GetString();}
 /// <summary>
 /// The token is cleared in finally, so even a failed or timed-out logout leaves the client with no
 /// CSRF token.
 /// </summary>
 public async Task LogoutAsync(string path,CancellationToken token=default){try{await RequestAsync<JsonElement>(HttpMethod.Post,path,new{},token);}finally{csrfToken=null;}}
 /// <summary>
 /// The same instant is sent both as a UTC timestamp and as Unix milliseconds, and unlike the
 /// actions the ok flag is not checked here.
 /// </summary>
 public Task<NodeApplyResult> SetTimeAsync(string path,DateTimeOffset time,CancellationToken token=default)=>RequestAsync<NodeApplyResult>(HttpMethod.Post,path,new{utc=time.ToUniversalTime(),unixTimeMs=time.ToUnixTimeMilliseconds()},token);
 /// <summary>
 /// Upload is refused while output is active and when the binding advertises no firmware endpoint.
 /// Size is checked before and after reading, and the SHA-256 is compared in constant time; non-hex
 /// expectedSha256 makes FromHexString throw. An RSA-PSS signature over the hash is then verified.
 /// The form sends the lowercase hex hash, model, algorithm, a key fingerprint (SHA-256 of
 /// SubjectPublicKeyInfo), signature and image, with a two-minute timeout instead of
 /// RequestTimeout.
 /// </summary>
 public async Task<NodeApplyResult> UpdateFirmwareAsync(NodeBinding binding,string imagePath,string expectedSha256,string signaturePath,string publicKeyPem,bool showActive,CancellationToken token=default){if(showActive)throw new InvalidOperationException("Firmware-frissítés előtt kapcsolja ki az Art-Net kimenetet.");if(!binding.Capabilities.SupportsFirmwareUpdate||string.IsNullOrWhiteSpace(binding.Extensions.FirmwarePath))throw new NotSupportedException("A node nem hirdet támogatott firmware-frissítési endpointot.");var info=new FileInfo(imagePath);if(info.Length is<1 or>16*1024*1024)throw new ArgumentException("Firmware méret: 1 byte–16 MB.");var image=await File.ReadAllBytesAsync(imagePath,token);if(image.Length is<1 or>16*1024*1024)throw new ArgumentException("Firmware méret: 1 byte–16 MB.");var hash=SHA256.HashData(image);if(!CryptographicOperations.FixedTimeEquals(hash,Convert.FromHexString(expectedSha256)))throw new InvalidDataException("A firmware SHA-256 nem egyezik.");var rsa=(Org.BouncyCastle.Crypto.AsymmetricKeyParameter)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(publicKeyPem)).ReadObject();var signature=await File.ReadAllBytesAsync(signaturePath,token);var pss=Org.BouncyCastle.Crypto.Signers.PssSigner.CreateRawSigner(new Org.BouncyCastle.Crypto.Engines.RsaEngine(),new Org.BouncyCastle.Crypto.Digests.Sha256Digest());pss.Init(false,rsa);pss.BlockUpdate(hash,0,hash.Length);if(!pss.VerifySignature(signature))throw new InvalidDataException("Érvénytelen firmware-aláírás.");using var content=new MultipartFormDataContent();content.Add(new StringContent(Convert.ToHexString(hash).ToLowerInvariant()),"sha256");content.Add(new StringContent(binding.ExpectedModel),"model");content.Add(new StringContent("RSA-PSS-SHA256"),"signatureAlgorithm");content.Add(new StringContent(Convert.ToHexString(SHA256.HashData(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsa).GetDerEncoded())).ToLowerInvariant()),"signingKeyFingerprint");content.Add(new ByteArrayContent(signature),"signature","firmware.sig");content.Add(new ByteArrayContent(image),"firmware","firmware.bin");var result=await RequestAsync<NodeApplyResult>(HttpMethod.Post,binding.Extensions.FirmwarePath!,null,token,content,TimeSpan.FromMinutes(2));if(!result.Ok)throw new InvalidDataException("A node nem fogadta el a firmware-t.");return result;}
 /// <summary>
 /// The HttpClient is disposed only when the constructor created it, so an injected client stays
 /// with its owner.
 /// </summary>
 public void Dispose(){csrfToken=null;if(ownsHttp)http.Dispose();}
}

/// <summary>
/// Snapshot of one controller: its id, state, latest info and status if any, last-seen time, count
/// of consecutive failures and last error text.
/// </summary>
public sealed record NodeObservation(Guid ControllerId,NodeState State,NodeInfo?Info,NodeStatus?Status,DateTimeOffset? LastSeen,int ConsecutiveFailures,string? Error);
