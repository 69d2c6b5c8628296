/*
 * Draws random decimal-digit codes and asks Steam matchmaking whether any "eddy" lobby already
 * carries that lobby_code, retrying until a lookup returns no lobbies or takes longer than five
 * seconds.
 */
using System;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using Steamworks;

namespace Steam
{
    public static class GeneratePassword
    {
        public static async UniTask<string> Generate(int length)
        {
            var code = new char[length];

            while (true)
            {
                for (int i = 0; i < length; i++)
                {
                    // GetInt32(10) picks a digit from 0 to 9 using a cryptographic generator, so a
                    // length of 6 gives 1,000,000 possible codes.
                    code[i] = "0123456789"[RandomNumberGenerator.GetInt32("0123456789".Length)];
                }

                try
                {
                    var lobbies = await SteamMatchmaking.LobbyList
                        .WithKeyValue("game_type", "eddy")
                        .WithKeyValue("lobby_code", new string(code))
                        .RequestAsync().AsUniTask().Timeout(TimeSpan.FromSeconds(5));

                    // A non-empty result means the code is already taken, so the loop overwrites
                    // the buffer with a fresh code and queries again.
                    if (lobbies is null || lobbies.Length == 0)
                    {
                        // If no lobbies are found, the code is unique
                        return new string(code);
                    }
                }
                catch (TimeoutException)
                {
                    // If the request times out, assume the code is unique and return it
                    return new string(code);
                }
            }
        }
    }
}
