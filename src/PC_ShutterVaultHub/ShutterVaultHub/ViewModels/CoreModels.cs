using System;
using ShutterVaultHub.Localization;
using Loc = ShutterVaultHub.Localization.Loc;
using System.Windows;
using ShutterVaultHub.Models;
using ShutterVaultHub.Commands;
using System.Net.Http;

namespace ShutterVaultHub.Services
{
    public enum TrayLineKind { Status, Action, Toggle, Names, Rule }

}
