/*
 * Fetches the database list through an IChateauWebApiClient and reports the outcome as a status
 * plus list instead of throwing. An unauthorized error maps to InvalidCredentials and a response
 * error maps to InvalidUrl, both with a null list. Any other exception reaches the caller.
 */
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Extensions
{
    public static class WebApiClientExtension 
    {
        public static async Task<(ChateauApiConnectionStatus connectionStatus, List<DatabaseInfo> databases)> TryGetDatabasesAsync(this IChateauWebApiClient client,
            ConnectionCredentials credentials)
        {
            try
            {
                List<DatabaseInfo> databaseNames;
                // A non-blank MsalToken takes priority; username and password are sent only when
                // the token is null, empty or whitespace.
                if(String.IsNullOrWhiteSpace(credentials.MsalToken))
                {
                    databaseNames = await client.GetDatabaseListAsync(new Credentials { Username = credentials.UserName, Password = credentials.Password });
                }
                else
                {
                    databaseNames = await client.GetDatabaseListAsync(credentials.MsalToken);
                }
                
                
                // Successful is returned with whatever list the client produced.
                return (ChateauApiConnectionStatus.Successful, databaseNames);
            }
            catch (ChateauUnauthorizedException)
            {
                return (ChateauApiConnectionStatus.InvalidCredentials, null);
            }
            catch (ChateauWebApiResponseException)
            {
                return (ChateauApiConnectionStatus.InvalidUrl, null);
            }
        }
    }
}
