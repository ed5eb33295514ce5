// Stand-in for the game's server: its Vivox access-token endpoints, written for this project.
//   POST /api/v1.0/vivox/token/login  form: fromUserUri, playerId
//   POST /api/v1.0/vivox/token/join   form: channelUri, fromUserUri, playerId
// fromUserUri must be the player's Vivox user (sip:.ISSUER.PLAYERID.@DOMAIN), channelUri a Vivox channel
// (sip:confctl-...); the answer is the token as text, shaped as Vivox's: base64url header "." base64url
// claims (iss, exp, vxa, vxi, f, t) "." with no signature (nothing checks one here). 400 otherwise.
using System;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public class VivoxTokenApi
    {
        long _serial;

        public void Map(WebApplication app)
        {
            app.MapPost("/api/v1.0/vivox/token/login", (HttpRequest r) => Token(r, "login"));
            app.MapPost("/api/v1.0/vivox/token/join", (HttpRequest r) => Token(r, "join"));
        }

        async Task<IResult> Token(HttpRequest request, string action)
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest();
            }
            var form = await request.ReadFormAsync();
            string from = form["fromUserUri"], playerId = form["playerId"], channel = action == "join" ? (string)form["channelUri"] : null;
            var user = Regex.Match(from ?? "", @"^sip:\.([^.]+)\.(.+)\.@(.+)$");
            if (!user.Success || string.IsNullOrEmpty(playerId) || user.Groups[2].Value != playerId
                || action == "join" && (channel == null || !channel.StartsWith("sip:confctl-", StringComparison.Ordinal)))
            {
                return Results.BadRequest();
            }
            var claims = new
            {
                iss = user.Groups[1].Value,
                exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 90,
                vxa = action,
                vxi = Interlocked.Increment(ref _serial),
                f = from,
                t = channel,
            };
            string body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
            return Results.Text($"e30.{body}.");
        }
    }
}
