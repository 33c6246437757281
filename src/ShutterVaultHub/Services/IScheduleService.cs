/*
 * Declares a schedule whose in-window flag and next-event text can be re-evaluated on demand, with
 * an event raised when that state changes.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services
{
    public interface IScheduleService
    {
        bool IsWithinSchedule { get; }
        string NextEventText { get; }
        event EventHandler ScheduleStateChanged;
        Task EvaluateNowAsync();
    }
}
