/*
 * Saves a serialized order as order_{id}.json in the same watch directory that OrderWebClient
 * polls, where the upload loop picks it up.
 */
using System;
using System.IO;
using EvotorIikoPlugin.Common.Extensions;
using EvotorIikoPlugin.Contracts;
using EvotorIikoPlugin.Properties;
using Resto.Front.Api;

namespace EvotorIikoPlugin.Common
{
    public static class OrderWriter
    {
        private static readonly Settings Settings = Settings.Default;
        /// <summary>
        /// Resolved once, when the type is first used.
        /// </summary>
        private static readonly string BasePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), Settings.WatchDir);

        internal static void WriteOrder(Guid id, Order order)
        {
            File.WriteAllText(Path.Combine(BasePath, $"order_{id}.json"), order.ToJson());
        }
    }
}
