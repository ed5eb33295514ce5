// Stand-in for the game's server: its web API (version, avatars, sign-in, map catalog), written for this project.
//
// Addressables catalog served for the Addressables stand-in:
//   The catalog's own address is https://dummy/addressables/catalog.json; the client's
//   InternalIdTransformFunc turns "https://dummy" into the server's URL, so it is fetched from
//   GET /addressables/catalog.json :
//     { "locations": [ { "key": "map/chunk_0_0", "internalId": "https://dummy/addressables/map/chunk_0_0" }, ... ] }
//   one entry per chunk of the --grid N x N grid, X and Z from -(N/2) to N-1-(N/2).
//   Each internalId goes through InternalIdTransformFunc too; GET /addressables/map/chunk_X_Z answers
//   a blank placeholder chunk: { "address": "map/chunk_X_Z", "x": X, "z": Z }.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public class WebApi
    {
        class SignIn
        {
            public string Secret;
            public string LoginId;
        }

        readonly string _version;
        readonly string _avatarDir;
        readonly int _gridLow;
        readonly int _gridHigh;
        readonly ConcurrentDictionary<string, SignIn> _signIns = new ConcurrentDictionary<string, SignIn>();
        readonly ConcurrentDictionary<string, bool> _logins = new ConcurrentDictionary<string, bool>();

        public WebApi(string version, string avatarDir, int grid)
        {
            _version = version;
            _avatarDir = avatarDir;
            _gridLow = -(grid / 2);
            _gridHigh = _gridLow + grid - 1;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/api/v1.0/version", () => Results.Text(_version));
            app.MapGet("/api/v1.0/avatars/list", () => Results.Json(AvatarFiles()));
            app.MapGet("/api/v1.0/avatars/download/{file}", Download);
            app.MapGet("/api/v1.0/unity/token", NewToken);
            app.MapGet("/api/v1.0/unity/google", (HttpRequest r) => SignInPage(r, "google", "Google"));
            app.MapGet("/api/v1.0/unity/line", (HttpRequest r) => SignInPage(r, "line", "LINE"));
            app.MapGet("/api/v1.0/unity/authinfo", AuthInfo);
            app.MapGet("/api/v1.0/unity/logout", Logout);
            app.MapGet("/api/v1.0/unity/myavatar", MyAvatar);
            app.MapGet("/addressables/catalog.json", Catalog);
            app.MapGet("/addressables/map/{name}", Chunk);
        }

        List<string> AvatarFiles()
        {
            return Directory.GetFiles(_avatarDir, "Avatar_*.vrm")
                .Select(Path.GetFileName)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }

        IResult Download(string file)
        {
            if (AvatarFiles().Contains(file))
            {
                return Results.File(Path.Combine(_avatarDir, file), "application/octet-stream");
            }
            // MyAvatar_{loginId}.dat: the folder's MyAvatar.vrm, encrypted for that user
            var match = Regex.Match(file, @"^MyAvatar_(.+)\.dat$");
            if (!match.Success || !_logins.ContainsKey(match.Groups[1].Value))
            {
                return Results.NotFound();
            }
            byte[] key;
            try
            {
                key = Convert.FromBase64String(Environment.GetEnvironmentVariable("VRM_ENCRYPTION_KEY_BASE64") ?? "");
            }
            catch (FormatException)
            {
                key = Array.Empty<byte>();
            }
            if (key.Length != 32)
            {
                return Results.Problem("VRM_ENCRYPTION_KEY_BASE64 must hold a base64 32-byte key");
            }
            var mine = Path.Combine(_avatarDir, "MyAvatar.vrm");
            if (!File.Exists(mine))
            {
                return Results.NotFound();
            }
            return Results.File(Encrypt(File.ReadAllBytes(mine), key), "application/octet-stream");
        }

        // AES-256-GCM laid out as the client's ZalvinorUtil.Decrypt reads it: nonce(12) | ciphertext | tag(16)
        static byte[] Encrypt(byte[] plain, byte[] key)
        {
            byte[] result = new byte[12 + plain.Length + 16];
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(result.AsSpan(0, 12), plain, result.AsSpan(12, plain.Length), result.AsSpan(12 + plain.Length, 16));
            return result;
        }

        IResult NewToken()
        {
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            string secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _signIns[token] = new SignIn { Secret = secret };
            return Results.Json(new { token, secret });
        }

        // What the browser shows once the provider's sign-in has come back to the server.
        IResult SignInPage(HttpRequest request, string provider, string providerName)
        {
            string token = request.Query["token"];
            if (token == null || !_signIns.TryGetValue(token, out var signIn))
            {
                return Results.Content(Page("Sign-in failed", "This sign-in request is unknown or has expired."),
                    "text/html; charset=utf-8", null, StatusCodes.Status404NotFound);
            }
            if (signIn.LoginId == null)
            {
                signIn.LoginId = provider + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
                _logins[signIn.LoginId] = true;
            }
            return Results.Content(Page("Signed in", $"Signed in with {providerName}. You can close this window and return to the app."),
                "text/html; charset=utf-8");
        }

        static string Page(string title, string message)
        {
            return $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
                $"<body><h1>{title}</h1><p>{message}</p></body></html>\n";
        }

        IResult AuthInfo(HttpRequest request)
        {
            string token = request.Query["token"];
            string secret = request.Query["secret"];
            if (token == null || !_signIns.TryGetValue(token, out var signIn) || signIn.Secret != secret || signIn.LoginId == null)
            {
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }
            return Results.Text(signIn.LoginId);
        }

        IResult Logout(HttpRequest request)
        {
            string loginId = request.Query["loginId"];
            if (loginId == null || !_logins.TryRemove(loginId, out _))
            {
                return Results.NotFound();
            }
            Console.WriteLine("logout " + loginId);
            return Results.Text("ok");
        }

        IResult MyAvatar(HttpRequest request)
        {
            string loginId = request.Query["loginId"];
            if (loginId == null || !_logins.ContainsKey(loginId))
            {
                return Results.NotFound();
            }
            return Results.Text($"MyAvatar_{loginId}.dat");
        }

        IResult Catalog()
        {
            var locations = new List<object>();
            for (int x = _gridLow; x <= _gridHigh; x++)
            {
                for (int z = _gridLow; z <= _gridHigh; z++)
                {
                    locations.Add(new { key = $"map/chunk_{x}_{z}", internalId = $"https://dummy/addressables/map/chunk_{x}_{z}" });
                }
            }
            return Results.Json(new { locations });
        }

        IResult Chunk(string name)
        {
            var match = Regex.Match(name, @"^chunk_(-?\d+)_(-?\d+)$");
            if (!match.Success)
            {
                return Results.NotFound();
            }
            int x = int.Parse(match.Groups[1].Value);
            int z = int.Parse(match.Groups[2].Value);
            if (x < _gridLow || x > _gridHigh || z < _gridLow || z > _gridHigh)
            {
                return Results.NotFound();
            }
            return Results.Json(new { address = "map/" + name, x, z });
        }
    }
}
