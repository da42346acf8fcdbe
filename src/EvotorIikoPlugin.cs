/*
 * Plugin entry point loaded by the front-office API. When the IsService setting is on, it
 * subscribes an OrderObservable to order changes and starts the OrderWebClient upload loop.
 * Otherwise it does nothing beyond logging on dispose, and start-up failures are logged rather
 * than thrown.
 */
using System;
using System.Reflection;
using EvotorIikoPlugin.Common;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;

namespace EvotorIikoPlugin
{
    [PluginLicenseModuleId(21022708)]
    public sealed class PluginMain : IFrontPlugin, IDisposable
    {
        private readonly ILog _logger = PluginContext.Log;
        private readonly OrderWebClient _watchDog;

        public PluginMain()
        {
            #region INIT

            try
            {
                // app name
                AppDomain.CurrentDomain.SetupInformation.ApplicationName =
                    Assembly.GetExecutingAssembly().FullName;

                // plugin init timing
                if (Properties.Settings.Default.IsService)
                {
                    _logger.Info(@"Initialized as front service");

                    // add observer
                    PluginContext.Notifications.OrderChanged.Subscribe(new OrderObservable());


                    // web client
                    _watchDog = new OrderWebClient();
                }
            }
            catch (Exception e) { _logger.Error("EvotorIikoPlugin boot failure!", e); }
            #endregion
        }

        #region DISPOSE

        public void Dispose()
        {
            // Stops the polling loop and deletes any pending files in the watch directory.
            _watchDog?.Dispose();
            PluginContext.Log.Info(@"EvotorIikoPlugin destroyed!");
        }
        #endregion
    }
}
