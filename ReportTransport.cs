/*
 * Sends a collected report to a workstation over TCP using frames that each carry a 4-byte length
 * prefix. It connects with two limits: one on the connection attempt and one on the whole
 * transfer. It then exchanges fresh X25519 public keys and a random challenge, and checks an
 * Ed25519-signed lease whose nonce is derived from that exchange. Next it encrypts the report with
 * AES-GCM under a key derived by HKDF, and waits for an encrypted "RECEIVED" receipt.
 * ClaimedDeviceId is kept between calls, so later sends accept only the same device identity until
 * SelectAnother clears it.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace PelnoVia.Inspector {
    public sealed class ReportTransport {
        /// <summary>
        /// UTF-8 without a BOM and with throwOnInvalid set, so malformed bytes in a frame raise an
        /// exception instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly Ed25519PublicKeyParameters issuer;
        private readonly int connectTimeoutMilliseconds;
        private readonly int transferTimeoutMilliseconds;
        public string ClaimedDeviceId { get; private set; }

        public ReportTransport(string publicKeyPem, int connectTimeoutMilliseconds = 3000, int transferTimeoutMilliseconds = 20000) {
            // Requires connect ≥ 1, transfer ≥ connect and transfer ≤ 60000; e.g. (3000, 20000)
            // passes while (5000, 4000) throws, though the exception always names the connect
            // parameter.
            if (connectTimeoutMilliseconds < 1 || transferTimeoutMilliseconds < connectTimeoutMilliseconds || transferTimeoutMilliseconds > 60000) {
                throw new ArgumentOutOfRangeException(nameof(connectTimeoutMilliseconds));
            }
            this.connectTimeoutMilliseconds = connectTimeoutMilliseconds;
            this.transferTimeoutMilliseconds = transferTimeoutMilliseconds;
            // Strips the PEM armor lines and all whitespace, leaving base64 DER; the cast below
            // throws InvalidCastException if that key is not Ed25519.
            var der = Convert.FromBase64String(new Regex("-----[^-]+-----|\\s").Replace(publicKeyPem, ""));
            issuer = (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(der);
        }

        public void SelectAnother() {
            ClaimedDeviceId = null;
        }

        /// <summary>
        /// Fresh cryptographic random bytes, used for the GCM nonces and the session challenge.
        /// </summary>
        private static byte[] Random(int size) {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Concatenates in argument order; e.g. a 12-byte nonce and a 20-byte body give 32 bytes.
        /// </summary>
        private static byte[] Join(params byte[][] values) {
            var bytes = new byte[values.Sum(x => x.Length)];
            var offset = 0;
            foreach (var value in values) {
                Buffer.BlockCopy(value, 0, bytes, offset, value.Length);
                offset += value.Length;
            }
            return bytes;
        }

        /// <summary>
        /// Maps the URL-safe alphabet back and pads to a multiple of 4: length 43 pads to 44,
        /// length 42 also to 44; a length of 4n+1 stays invalid and FromBase64String throws.
        /// </summary>
        private static byte[] Base64Url(string value) {
            value = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
        }

        /// <summary>
        /// Limits nesting to depth 32 and keeps date-like strings as strings; JObject.Load throws
        /// if the top level is not an object.
        /// </summary>
        private static JObject Json(byte[] bytes) {
            using (var reader = new JsonTextReader(new StringReader(Utf8.GetString(bytes))) { MaxDepth = 32, DateParseHandling = DateParseHandling.None }) {
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// Expects "payload.signature", both base64url; the signature is checked before the payload
        /// is parsed at all.
        /// </summary>
        public JObject VerifyProof(string token, string nonce) {
            if (token == null || token.Length > 8192) {
                throw new InvalidDataException("授权证明无效");
            }
            var parts = token.Split('.');
            if (parts.Length != 2 || parts.Any(x => !Regex.IsMatch(x, "^[A-Za-z0-9_-]+$"))) {
                throw new InvalidDataException("授权格式无效");
            }
            var verifier = new Ed25519Signer();
            verifier.Init(false, issuer);
            // The signature covers the ASCII text of the encoded payload, not its decoded bytes.
            var signed = Encoding.ASCII.GetBytes(parts[0]);
            verifier.BlockUpdate(signed, 0, signed.Length);
            if (!verifier.VerifySignature(Base64Url(parts[1]))) {
                throw new InvalidDataException("授权签名无效");
            }
            var proof = Json(Base64Url(parts[0]));
            // The && chain short-circuits, so each cast runs only after its type check has passed;
            // lease window example: issuedAt 1000 with leaseExpiresAt 301000 passes (difference
            // 300000), 301001 fails.
            var valid = (string)proof["product"] == "macbook-label-workstation" &&
                (string)proof["nonce"] == nonce &&
                new[] { "trial", "month", "year" }.Contains((string)proof["plan"]) &&
                Regex.IsMatch((string)proof["deviceId"] ?? "", "^[a-f0-9]{64}$") &&
                proof["licenseId"]?.Type == JTokenType.String &&
                new[] { "issuedAt", "leaseExpiresAt", "expiresAt" }.All(key => (proof[key] != null && (proof[key].Type == JTokenType.Integer || proof[key].Type == JTokenType.Float)) && !double.IsNaN((double)proof[key]) && !double.IsInfinity((double)proof[key])) &&
                (double)proof["leaseExpiresAt"] > (double)proof["issuedAt"] &&
                (double)proof["leaseExpiresAt"] - (double)proof["issuedAt"] <= 300000 &&
                (double)proof["expiresAt"] >= (double)proof["leaseExpiresAt"];
            if (!valid) {
                throw new InvalidDataException("工作端授权证明无效");
            }
            return proof;
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so this loops until the whole size is
        /// filled; a read of 0 means the peer closed early.
        /// </summary>
        private static async Task<byte[]> Exact(Stream stream, int size, CancellationToken cancellation) {
            var result = new byte[size];
            var offset = 0;
            while (offset < size) {
                var read = await stream.ReadAsync(result, offset, size - offset, cancellation).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("工作端连接已关闭");
                offset += read;
            }
            return result;
        }

        private static async Task<byte[]> ReadFrame(Stream stream, int limit, CancellationToken cancellation) {
            var header = await Exact(stream, 4, cancellation).ConfigureAwait(false);
            // Big-endian length; bytes 00 00 01 00 give 256. The limit check runs before
            // allocation and, since size is unsigned, also rejects anything above int.MaxValue.
            var size = ((uint)header[0] << 24) | ((uint)header[1] << 16) | ((uint)header[2] << 8) | header[3];
            if (size == 0 || size > limit) throw new InvalidDataException("工作端请求长度无效");
            return await Exact(stream, (int)size, cancellation).ConfigureAwait(false);
        }

        private static async Task WriteFrame(Stream stream, byte[] bytes, CancellationToken cancellation) {
            var size = bytes.Length;
            // Same big-endian 4-byte prefix as ReadFrame; no size check here, so callers cap
            // payloads themselves.
            var header = new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
            await stream.WriteAsync(header, 0, 4, cancellation).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, size, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Output layout is nonce(12) ‖ ciphertext ‖ 16-byte tag; an 8-byte plaintext yields 12 + 8
        /// + 16 = 36 bytes.
        /// </summary>
        private static byte[] Encrypt(byte[] key, byte[] plaintext) {
            var nonce = Random(12);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
            var output = new byte[cipher.GetOutputSize(plaintext.Length)];
            var length = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            length += cipher.DoFinal(output, length);
            return Join(nonce, output.Take(length).ToArray());
        }

        private static byte[] Decrypt(byte[] key, byte[] ciphertext) {
            // 28 is the smallest valid input: a 12-byte nonce plus a 16-byte tag. DoFinal throws
            // if the tag does not match.
            if (ciphertext.Length < 28) throw new InvalidDataException("回执无效");
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, ciphertext.Take(12).ToArray()));
            var output = new byte[cipher.GetOutputSize(ciphertext.Length - 12)];
            var length = cipher.ProcessBytes(ciphertext, 12, ciphertext.Length - 12, output, 0);
            length += cipher.DoFinal(output, length);
            return output.Take(length).ToArray();
        }

        /// <summary>
        /// Records the current stage for the timeout message and reports it to the optional
        /// progress callback.
        /// </summary>
        private static void Stage(string value, Action<string> progress, ref string stage) {
            stage = value;
            progress?.Invoke(value);
        }

        public async Task SendAsync(string host, int port, string expectedDeviceId, JObject report, CancellationToken cancellation, Action<string> progress = null) {
            // Rejects reports that are not from Windows, lack a valid serial or have a blank
            // model.
            if ((string)report?["platform"] != "windows" || !ReportNormalizer.ValidSerial((string)report?["serial"]) || string.IsNullOrWhiteSpace((string)report?["model"])) {
                throw new InvalidDataException("配置尚未采集完成");
            }
            // Only literal IP addresses are accepted; no name resolution happens here.
            if (!IPAddress.TryParse(host, out var address)) {
                throw new InvalidDataException("工作端地址无效，请重新发现工作端");
            }
            // The linked source combines caller cancellation with the overall transfer timeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                using (var socket = new TcpClient(address.AddressFamily) { NoDelay = true }) {
                    timeout.CancelAfter(transferTimeoutMilliseconds);
                    var token = timeout.Token;
                    var stage = "connecting";
                    // ConnectAsync and the stream calls are unblocked by closing the socket when
                    // the token fires.
                    using (token.Register(socket.Close)) {
                        try {
                            Stage("connecting", progress, ref stage);
                            // The nested source adds the shorter connect limit, and the filter
                            // below turns only that expiry into a connect timeout; caller
                            // cancellation or the overall limit falls through to the outer catch.
                            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                                connectTimeout.CancelAfter(connectTimeoutMilliseconds);
                                using (connectTimeout.Token.Register(socket.Close)) {
                                    try {
                                        await socket.ConnectAsync(address, port).ConfigureAwait(false);
                                    } catch (Exception) when (connectTimeout.IsCancellationRequested && !token.IsCancellationRequested) {
                                        throw new TimeoutException("连接工作端超时，正在尝试其他地址");
                                    }
                                }
                            }
                            // Catches a cancellation that arrived just as the connection
                            // completed.
                            token.ThrowIfCancellationRequested();
                            using (var stream = socket.GetStream()) {
                                Stage("authorization", progress, ref stage);
                                // A new X25519 key pair for each connection; serverKey holds this
                                // side's public key.
                                var pair = new X25519PrivateKeyParameters(new SecureRandom());
                                var serverKey = pair.GeneratePublicKey().GetEncoded();
                                var challenge = Random(24);
                                var hello = Utf8.GetBytes(new JObject { ["version"] = 2, ["publicKey"] = Convert.ToBase64String(serverKey), ["challenge"] = Convert.ToBase64String(challenge) }.ToString(Formatting.None));
                                await WriteFrame(stream, hello, token).ConfigureAwait(false);
                                // The device's reply is capped at 12000 bytes.
                                var device = Json(await ReadFrame(stream, 12000, token).ConfigureAwait(false));
                                // 43 base64 characters plus one '=' decode to exactly 32 bytes,
                                // the X25519 public key size.
                                if (device["version"]?.Type != JTokenType.Integer || (int)device["version"] != 2 || device["publicKey"]?.Type != JTokenType.String || !Regex.IsMatch((string)device["publicKey"], "^[A-Za-z0-9+/]{43}=$")) {
                                    throw new InvalidDataException("工作端协议无效");
                                }
                                var clientKey = Convert.FromBase64String((string)device["publicKey"]);
                                string id;
                                using (var sha = SHA256.Create()) {
                                    // The nonce is the first 48 hex characters of SHA-256 over the
                                    // label, both public keys and the challenge, so a lease signed
                                    // for another session fails VerifyProof.
                                    id = BitConverter.ToString(sha.ComputeHash(Join(Encoding.ASCII.GetBytes("pelnovia-v2"), serverKey, clientKey, challenge))).Replace("-", "").ToLowerInvariant().Substring(0, 48);
                                }
                                // A missing lease casts to null, which VerifyProof rejects.
                                var proof = VerifyProof((string)device["lease"], id);
                                var identity = (string)proof["deviceId"];
                                if (expectedDeviceId != null && identity != expectedDeviceId) {
                                    throw new InvalidDataException("工作端身份与发现结果不一致");
                                }
                                // Once a device has been claimed, a different identity is refused
                                // even if it matches discovery.
                                if (ClaimedDeviceId != null && identity != ClaimedDeviceId) {
                                    throw new InvalidDataException("本次已连接其他工作端");
                                }
                                var plaintext = Utf8.GetBytes(report.ToString(Formatting.None));
                                // The cap keeps the encrypted frame (plaintext + 28 bytes) under a
                                // megabyte.
                                if (plaintext.Length > 900000) throw new InvalidDataException("报告过大");
                                var secret = new byte[32];
                                var key = new byte[32];
                                // The finally block zeroes the shared secret, the derived key and
                                // the plaintext whether the send succeeds or fails.
                                try {
                                    pair.GenerateSecret(new X25519PublicKeyParameters(clientKey, 0), secret, 0);
                                    var hkdf = new HkdfBytesGenerator(new Sha256Digest());
                                    // HKDF-SHA256 uses the challenge as salt and a fixed label as
                                    // info, producing a 32-byte AES-256 key.
                                    hkdf.Init(new HkdfParameters(secret, challenge, Encoding.ASCII.GetBytes("pelnovia/report/v2")));
                                    hkdf.GenerateBytes(key, 0, key.Length);
                                    // The claim is set before sending, so it remains even if the
                                    // send or the receipt fails afterwards.
                                    ClaimedDeviceId = identity;
                                    Stage("sending", progress, ref stage);
                                    await WriteFrame(stream, Encrypt(key, plaintext), token).ConfigureAwait(false);
                                    Stage("receipt", progress, ref stage);
                                    var receipt = await ReadFrame(stream, 1024, token).ConfigureAwait(false);
                                    // The receipt must decrypt under the same key and read exactly
                                    // "RECEIVED"; a bad tag or bad UTF-8 throws instead.
                                    if (Utf8.GetString(Decrypt(key, receipt)) != "RECEIVED") {
                                        throw new InvalidDataException("回执无效");
                                    }
                                    Stage("received", progress, ref stage);
                                } finally {
                                    Array.Clear(secret, 0, secret.Length);
                                    Array.Clear(key, 0, key.Length);
                                    Array.Clear(plaintext, 0, plaintext.Length);
                                }
                            }
                        } catch (Exception) when (token.IsCancellationRequested) {
                            // If the caller cancelled, an OperationCanceledException is thrown.
                            // Otherwise the overall limit expired, and the message names the stage
                            // reached; "sending" and "received" share the generic text.
                            cancellation.ThrowIfCancellationRequested();
                            throw new TimeoutException(stage == "connecting" ? "连接工作端超时" : stage == "authorization" ? "等待工作端授权验证超时" : stage == "receipt" ? "报告已发送，但等待工作端保存回执超时" : "发送报告超时");
                        }
                    }
                }
            }
        }
    }
}
