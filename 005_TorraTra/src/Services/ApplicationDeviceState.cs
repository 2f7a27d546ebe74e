/*
 * Holds the application-wide device collection behind static accessors, so services can read it
 * without the window object. Replace swaps the reference, and Snapshot copies the entries into a
 * new list, so later changes to the collection do not alter the returned list.
 */
using TorraTra.Helpers;
using TorraTra.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraTra.Services;

/// <summary>
/// Expone la colección principal de dispositivos sin depender de <see cref="App.Current"/>.
/// Antes de invocar <see cref="Bind"/>, usa un respaldo liviano para lecturas previas al cableado.
/// </summary>
public static class ApplicationDeviceState
{
    private static SynchronizedObservableCollection<DeviceViewModel> backing = new();

    /// <summary>
    /// Sustituye la colección global.
    /// Los consumidores deben leer por <see cref="Snapshot"/> o <see cref="Devices"/> en cada uso (no cachear la referencia).
    /// </summary>
    public static void Replace(SynchronizedObservableCollection<DeviceViewModel> next)
    {
        backing = next ?? throw new ArgumentNullException(nameof(next));
    }

    /// <summary>Conveniencia para pruebas o entornos que no usan <see cref="Replace"/>.</summary>
    public static void Bind(SynchronizedObservableCollection<DeviceViewModel> devices) => Replace(devices);

    public static IReadOnlyList<DeviceViewModel> Snapshot()
    {
        // An empty collection returns the shared empty array instead of allocating a list.
        if (backing.Count == 0)
        {
            return Array.Empty<DeviceViewModel>();
        }

        // Null entries are filtered out, so callers of Snapshot never see them.
        return backing.Where(d => d != null).ToList();
    }

    /// <summary>Lectura puntual del estado inicial o en hilos secundarios (no mantener referencia).</summary>
    public static SynchronizedObservableCollection<DeviceViewModel> Devices => backing;
}
