/*
 * Signs a user in through one of four requests (username and password, an existing token, an empty
 * body, or a room code) and copies the returned session into the shared Engine singleton. Each
 * login method posts a JSON object and reads the reply as a Result<LoginResponse>. It rejects its
 * RSG promise on a non-success status, an empty reply, a result that is not OK, or any exception.
 * On success the token, username, admin flag and user id are stored on Engine.Instance, and the
 * email is taken from the token by JwtUtils. Only after these are stored is the promise resolved.
 * Signout blanks those same fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using RSG;

namespace QuaviRa.Launcher;

/// <summary>
/// Holds no state of its own. Every result lands in Engine.Instance, so a later login overwrites an
/// earlier one.
/// </summary>
public class AccountsService
{
    /// <summary>
    /// The task completes only after the request has finished, so the promise it yields is already
    /// settled. Failures inside the try never fault the task; they reach the caller only as a
    /// rejection.
    /// </summary>
    public async Task<Promise> Login(string username, string password)
    {
        var promise = new Promise();
        
        using (HttpClient client = new HttpClient())
        {
            // Json.NET turns the dictionary into a flat object whose keys are the names the
            // endpoint receives, e.g. {"username":"u1","password":"p1"}.
            var requestBody = new Dictionary<string, string>
            {
                { "username", username },
                { "password", password }
            };

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        
                // Any failure, an unreachable server or a reply that is not JSON, rejects the
                // promise.
                HttpResponseMessage response = await client.PostAsync(Configuration.AuthenticationEndpoint, content);

                // Only a 2xx status goes on to parsing. Any other status rejects with a fixed
                // message, and the reply body is not read.
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // DeserializeObject yields null for an empty body or the JSON literal null,
                    // and the next check treats that as an unreachable server.
                    var loginResult = JsonConvert.DeserializeObject<Result<LoginResponse>>(responseContent);

                    if (loginResult == null)
                    {
                        promise.Reject(new Exception("Cannot connect to server"));
                        return promise;
                    }
                    
                    // A well-formed reply can still carry a failed result. Its Message becomes the
                    // rejection's exception text and is logged.
                    if (!loginResult.IsOk())
                    {
                        promise.Reject(new Exception(loginResult.Message));
                        Console.WriteLine("Cannot login: " + loginResult.Message);
                        return promise;
                    }

                    // If the result has no Data, this line throws and the catch below rejects the
                    // promise.
                    Engine.Instance.Token = loginResult.Data.Token;
                    Engine.Instance.Username = loginResult.Data.Username;
                    Engine.Instance.IsAdmin = loginResult.Data.IsAdmin;
                    Engine.Instance.UserId = loginResult.Data.UserId;
                    // The email is read out of the returned token rather than the reply fields. It
                    // is the last field set before the promise resolves.
                    Engine.Instance.Email = JwtUtils.EmailFromToken(loginResult.Data.Token);
                    
                    Console.WriteLine("Login successful.");
                    
                    promise.Resolve();
                }
                else
                {
                    promise.Reject(new Exception("Failed to perform login"));
                }
            }
            catch (Exception e)
            {
                // Rejects with the original exception, so its type and message reach the caller
                // unchanged.
                promise.Reject(e);
                Console.WriteLine("Error occurred: " + e.Message);
            }
        }
        
        return promise;
    }

    /// <summary>
    /// Same flow as Login, but posts only the token, to the token endpoint. A success replaces
    /// Engine's token with the one the server sends back.
    /// </summary>
    public async Task<Promise> LoginWithToken(string token)
    {
        var promise = new Promise();
        
        using (HttpClient client = new HttpClient())
        {
            var requestBody = new Dictionary<string, string>
            {
                { "token", token }
            };

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        
                HttpResponseMessage response = await client.PostAsync(Configuration.AuthenticationWithTokenEndpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    var loginResult = JsonConvert.DeserializeObject<Result<LoginResponse>>(responseContent);

                    if (loginResult == null)
                    {
                        promise.Reject(new Exception("Cannot connect to server"));
                        return promise;
                    }
                    
                    if (!loginResult.IsOk())
                    {
                        promise.Reject(new Exception(loginResult.Message));
                        Console.WriteLine("Cannot login: " + loginResult.Message);
                        return promise;
                    }
                    
                    var user = loginResult.Data;
                    
                    Engine.Instance.Token = user.Token;
                    Engine.Instance.Username = user.Username;
                    Engine.Instance.IsAdmin = user.IsAdmin;
                    Engine.Instance.UserId = user.UserId;
                    Engine.Instance.Email = JwtUtils.EmailFromToken(user.Token);
                    
                    Console.WriteLine("Login successful.");
                    
                    promise.Resolve();
                }
                else
                {
                    promise.Reject(new Exception("Failed to perform login"));
                }
            }
            catch (Exception e)
            {
                promise.Reject(e);
                Console.WriteLine("Error occurred: " + e.Message);
            }
        }
        
        return promise;
    }

    /// <summary>
    /// Posts an empty dictionary, which serializes to {}, to the same endpoint LoginWithToken uses.
    /// The request therefore carries no username, password or token, and the reply is handled
    /// exactly as in LoginWithToken.
    /// </summary>
    public async Task<Promise> LoginOnLan()
    {
        var promise = new Promise();
        
        using (HttpClient client = new HttpClient())
        {
            var requestBody = new Dictionary<string, string>
            {
            };

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        
                HttpResponseMessage response = await client.PostAsync(Configuration.AuthenticationWithTokenEndpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    var loginResult = JsonConvert.DeserializeObject<Result<LoginResponse>>(responseContent);

                    if (loginResult == null)
                    {
                        promise.Reject(new Exception("Cannot connect to server"));
                        return promise;
                    }
                    
                    if (!loginResult.IsOk())
                    {
                        promise.Reject(new Exception(loginResult.Message));
                        Console.WriteLine("Cannot login: " + loginResult.Message);
                        return promise;
                    }
                    
                    var user = loginResult.Data;
                    
                    Engine.Instance.Token = user.Token;
                    Engine.Instance.Username = user.Username;
                    Engine.Instance.IsAdmin = user.IsAdmin;
                    Engine.Instance.UserId = user.UserId;
                    Engine.Instance.Email = JwtUtils.EmailFromToken(user.Token);
                    
                    Console.WriteLine("Login successful.");
                    
                    promise.Resolve();
                }
                else
                {
                    promise.Reject(new Exception("Failed to perform login"));
                }
            }
            catch (Exception e)
            {
                promise.Reject(e);
                Console.WriteLine("Error occurred: " + e.Message);
            }
        }
        
        return promise;
    }

    /// <summary>
    /// No request is sent; only Engine's session fields change. UserId goes to null rather than an
    /// empty Guid.
    /// </summary>
    public void Signout()
    {
        Engine.Instance.Token = "";
        Engine.Instance.Username = "";
        Engine.Instance.IsAdmin = false;
        Engine.Instance.UserId = null;
        Engine.Instance.Email = "";
    }

    /// <summary>
    /// Sends the code as RoomNumber and IsAdmin as the string "false", since the body dictionary
    /// holds only strings. Unlike the other logins here, a success also stores the code as
    /// Engine.Instance.RoomNumber.
    /// </summary>
    public async Task<Promise> LoginWithRoomCode(string roomCode)
    {
        var promise = new Promise();
        
        using (HttpClient client = new HttpClient())
        {
            var requestBody = new Dictionary<string, string>
            {
                { "RoomNumber", roomCode },
                { "IsAdmin", "false" }
            };

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        
                // Only the endpoint and the extra RoomNumber assignment below differ from Login;
                // the reply checks are the same.
                HttpResponseMessage response = await client.PostAsync(Configuration.AuthenticationWithRoomEndpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    var loginResult = JsonConvert.DeserializeObject<Result<LoginResponse>>(responseContent);

                    if (loginResult == null)
                    {
                        promise.Reject(new Exception("Cannot connect to server"));
                        return promise;
                    }
                    
                    if (!loginResult.IsOk())
                    {
                        promise.Reject(new Exception(loginResult.Message));
                        Console.WriteLine("Cannot login: " + loginResult.Message);
                        return promise;
                    }
                    
                    Engine.Instance.Token = loginResult.Data.Token;
                    Engine.Instance.Username = loginResult.Data.Username;
                    Engine.Instance.IsAdmin = loginResult.Data.IsAdmin;
                    Engine.Instance.UserId = loginResult.Data.UserId;
                    Engine.Instance.RoomNumber = roomCode;
                    Engine.Instance.Email = JwtUtils.EmailFromToken(loginResult.Data.Token);
                    
                    Console.WriteLine("Login successful.");
                    
                    promise.Resolve();
                }
                else
                {
                    promise.Reject(new Exception("Failed to perform login"));
                }
            }
            catch (Exception e)
            {
                promise.Reject(e);
                Console.WriteLine("Error occurred: " + e.Message);
            }
        }
        
        return promise;
    }
}
