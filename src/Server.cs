/*
 * Creates and checks payment checkouts over a signed HTTP API, and verifies signed webhooks.
 * Client sends every call through RequestAsync, which signs it with the shared secret and limits
 * the response time and size. Protocol holds the pure helpers both directions share. Usd rewrites
 * amounts to one format so they can be compared as text. Text reads string fields and returns ""
 * when a field is absent, and callers confirm a payment by passing a fetched checkout to
 * AssertPaidCheckout.
 */
using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace AlleNo.Server;
public sealed class AlleNoException:Exception{public AlleNoException(string message):base(message){}}
public static class Protocol{static readonly Regex Id=new("^[a-f0-9]{8}-(?:[a-f0-9]{4}-){3}[a-f0-9]{12}$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 public static string Uuid(string id)=>Id.IsMatch(id)?id:throw new AlleNoException("Invalid checkout ID.");
 /// <summary>
 /// The regex rejects signs, exponents and more than eight integer digits before parsing. The
 /// result always has two decimals, so "5" and "5.0" both become "5.00" and compare equal.
 /// </summary>
 public static string Usd(string value){if(!Regex.IsMatch(value,"^[0-9]{1,8}(?:\\.[0-9]{1,2})?$",RegexOptions.CultureInvariant)||!decimal.TryParse(value,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var n)||n<=0||n>10000000m)throw new AlleNoException("Use a USD decimal string between 0.01 and 10000000.00 with at most two decimals.");return n.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);}
 /// <summary>
 /// Six fields are joined with newlines, and the body enters as its lowercase hex SHA-256. Without
 /// an idempotency key the last field is empty. The method is upper-cased, so "post" and "POST"
 /// produce the same signature.
 /// </summary>
 public static string SignRequest(string secret,string timestamp,string nonce,string method,string path,byte[] rawBody,string idempotencyKey=""){var bodyHash=Convert.ToHexString(SHA256.HashData(rawBody)).ToLowerInvariant();var canonical=string.Join("\n",timestamp,nonce,method.ToUpperInvariant(),path,bodyHash,idempotencyKey);return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();}
 /// <summary>
 /// A missing key and a non-string value both give "", so callers treat "" as absent.
 /// </summary>
 public static string Text(JsonElement value,string key)=>value.TryGetProperty(key,out var item)&&item.ValueKind==JsonValueKind.String?item.GetString()!:"";
 /// <summary>
 /// Header names match case-insensitively. Authentication is checked before any parsing: the
 /// timestamp must be ten digits within 300 seconds of now, so now=1000 with timestamp 1301 fails.
 /// The HMAC covers the timestamp, a dot and the raw body bytes, and the signatures are compared in
 /// fixed time. The event id must equal the AlleNo-Event-Id header and projectId must match. Clone
 /// keeps the result usable after the document is disposed.
 /// </summary>
 public static JsonElement VerifyWebhook(byte[] rawBody,IReadOnlyDictionary<string,string> headers,string secret,string projectId,DateTimeOffset? now=null){var normalized=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var pair in headers)normalized[pair.Key]=pair.Value;normalized.TryGetValue("AlleNo-Timestamp",out var timestamp);normalized.TryGetValue("AlleNo-Signature",out var signature);if(rawBody.Length>131072||secret.Length<16||!Regex.IsMatch(timestamp??"","^[0-9]{10}$")||!long.TryParse(timestamp,out var seconds)||Math.Abs((now??DateTimeOffset.UtcNow).ToUnixTimeSeconds()-seconds)>300||!Regex.IsMatch(signature??"","^v1=[a-f0-9]{64}$"))throw new AlleNoException("Invalid webhook authentication.");var prefix=Encoding.UTF8.GetBytes(timestamp+".");var signed=new byte[prefix.Length+rawBody.Length];prefix.CopyTo(signed,0);rawBody.CopyTo(signed,prefix.Length);var expected=HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),signed);if(!CryptographicOperations.FixedTimeEquals(expected,Convert.FromHexString(signature![3..])))throw new AlleNoException("Invalid webhook signature.");using var doc=JsonDocument.Parse(rawBody);var root=doc.RootElement;if(root.ValueKind!=JsonValueKind.Object||!Id.IsMatch(projectId)||Text(root,"id")==""||!normalized.TryGetValue("AlleNo-Event-Id",out var eventId)||eventId!=Text(root,"id")||Text(root,"projectId")!=projectId||Text(root,"type")==""||!root.TryGetProperty("data",out var data)||data.ValueKind!=JsonValueKind.Object||(root.TryGetProperty("livemode",out var livemode)&&livemode.ValueKind==JsonValueKind.False)||(root.TryGetProperty("environment",out var environment)&&environment.GetString()!="mainnet"))throw new AlleNoException("Webhook identity mismatch.");return root.Clone();}
 /// <summary>
 /// The amount falls back from order_amount_usd to amount_usd, and an empty or malformed amount
 /// throws inside Usd. A status of "paid_late" returns "review" instead of "paid".
 /// </summary>
 public static string AssertPaidCheckout(JsonElement checkout,string id,string orderReference,string amountUsd){var amount=Text(checkout,"order_amount_usd");if(amount=="")amount=Text(checkout,"amount_usd");if(Text(checkout,"id")!=id||Text(checkout,"order_reference")!=orderReference||Usd(amount)!=Usd(amountUsd))throw new AlleNoException("Checkout identity or amount mismatch.");if(Text(checkout,"status")=="paid_late")return "review";if(Text(checkout,"status")!="paid")throw new AlleNoException("Payment is not fully confirmed.");return "paid";}
}
public sealed class Client:IDisposable{readonly string key;readonly string secret;readonly HttpClient http;
 /// <summary>
 /// Redirects are turned off on the default handler and on any HttpClientHandler the caller
 /// supplies, so the signed headers are never resent to another location.
 /// </summary>
 public Client(string apiKey,string apiSecret,HttpMessageHandler? handler=null){if(!Regex.IsMatch(apiKey,"^ps_pk_[a-f0-9]{48}$")||apiSecret.Length<16)throw new AlleNoException("Configure project credentials.");key=apiKey;secret=apiSecret;handler??= new HttpClientHandler{AllowAutoRedirect=false};if(handler is HttpClientHandler native)native.AllowAutoRedirect=false;http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(25)};}
 /// <summary>
 /// The linked source adds a 25-second limit on top of the caller's token. The body is serialized
 /// once, so the signed hash matches the bytes that are sent, and a GET is signed over an empty
 /// body. The response is streamed in 8192-byte chunks and rejected once it would exceed 262144
 /// bytes.
 /// </summary>
 private async Task<JsonElement> RequestAsync(HttpMethod method,string path,object? payload=null,string idempotencyKey="",CancellationToken cancellationToken=default){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);deadline.CancelAfter(TimeSpan.FromSeconds(25));cancellationToken=deadline.Token;var body=payload==null?Array.Empty<byte>():JsonSerializer.SerializeToUtf8Bytes(payload);var timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);var nonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();using var req=new HttpRequestMessage(method,"https://alleno.io"+path);req.Headers.Add("AlleNo-Key",key);req.Headers.Add("AlleNo-Timestamp",timestamp);req.Headers.Add("AlleNo-Nonce",nonce);req.Headers.Add("AlleNo-Signature",Protocol.SignRequest(secret,timestamp,nonce,method.Method,path,body,idempotencyKey));if(idempotencyKey!="")req.Headers.Add("Idempotency-Key",idempotencyKey);if(method==HttpMethod.Post){req.Content=new ByteArrayContent(body);req.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}using var response=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cancellationToken);if(!response.IsSuccessStatusCode)throw new AlleNoException("AlleNo request failed (HTTP "+(int)response.StatusCode+"). Retry the same order.");await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);using var memory=new MemoryStream();var buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,cancellationToken))>0){if(memory.Length+n>262144)throw new AlleNoException("AlleNo response is too large.");memory.Write(buffer,0,n);}using var doc=JsonDocument.Parse(memory.ToArray());if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw new AlleNoException("Invalid AlleNo response.");return doc.RootElement.Clone();}
 /// <summary>
 /// The normalized amount is both sent and compared with the reply, so "10" sent and "10.00"
 /// returned match. The idempotency key must be 1 to 100 printable ASCII characters with no spaces.
 /// </summary>
 public async Task<JsonElement> CreateCheckoutAsync(string amountUsd,string orderReference,string idempotencyKey,CancellationToken cancellationToken=default){var amount=Protocol.Usd(amountUsd);if(orderReference.Length>100||!Regex.IsMatch(idempotencyKey,"^[!-~]{1,100}$"))throw new AlleNoException("Use an order reference and stable Idempotency-Key up to 100 characters.");var checkout=await RequestAsync(HttpMethod.Post,"/api/v2/checkouts",new{amountUsd=amount,orderReference},idempotencyKey,cancellationToken);Protocol.Uuid(Protocol.Text(checkout,"id"));var returnedAmount=Protocol.Text(checkout,"order_amount_usd");if(returnedAmount=="")returnedAmount=Protocol.Text(checkout,"amount_usd");if(!Regex.IsMatch(Protocol.Text(checkout,"checkout_url"),"^https://checkout\\.alleno\\.io/c/[a-f0-9]{64}$")||Protocol.Text(checkout,"order_reference")!=orderReference||Protocol.Usd(returnedAmount)!=amount)throw new AlleNoException("Created checkout does not match the order.");return checkout;}
 /// <summary>
 /// The ID is validated before it is put into the path.
 /// </summary>
 public Task<JsonElement> GetCheckoutAsync(string id,CancellationToken cancellationToken=default)=>RequestAsync(HttpMethod.Get,"/api/v2/checkouts/"+Protocol.Uuid(id),cancellationToken:cancellationToken);
 /// <summary>
 /// Disposing the HttpClient also disposes its handler, including one the caller passed in.
 /// </summary>
 public void Dispose()=>http.Dispose();}
