/*
 * Reports the app version as the version string of the executing assembly, read on a thread-pool
 * task.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using CyvoTro.Freedom.Services.Interfaces;

namespace Freedom.Droid.Services
{
    public class AndroidVersionService : IVersionService
    {
        public Task<string> GetVersionAsync()
        {
            return Task.Run<string>(() =>
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            });
        }
    }
}
