/*
 * Implemented by types that host a CineManager, exposing it read-only; it declares no other
 * members.
 */
using Alsaren.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Modes;
using JetBrains.Annotations;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Render;
using Alsaren.Models.Base;

namespace Alsaren.DataManager.Process.ProcessManagers
{
    internal interface ICineManagerHost
    {
        CineManager CineManager { get; }
    }
}
