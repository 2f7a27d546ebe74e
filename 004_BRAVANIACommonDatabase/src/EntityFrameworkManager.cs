/*
 * Gives the rest of the program dictionary- and ViewModel-based access, through Entity Framework
 * Core, to devices, their event subscriptions, the alarm-input video matrix and channel
 * selections, the local licence with its quotas, and the server configuration. Most public methods
 * take DatabaseManager.DatabaseLock, open a fresh context with CreateContext and, for most writes,
 * run inside a transaction that is rolled back, logged and rethrown on failure. The private
 * helpers whose names end in EF work on a context and transaction the caller already opened, so
 * several of them can share one commit. Reads flatten entities into dictionaries, with nulls
 * replaced by 0 or empty strings. Device saves start from a ViewModel and use reflection:
 * MapViewModelToDevice copies same-named properties, ExtractSubscriptionsFromViewModel reads the
 * SubscribeTo flags, and SaveDeviceInfoCore encrypts the password, inserts or updates the row,
 * then writes subscriptions and the video matrix.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BRAVANIA.Common.Database
{
    /// <summary>
    /// Gestor principal de Entity Framework Core para la aplicación BRAVANIA
    /// Proporciona una interfaz moderna y fuertemente tipada para las operaciones de base de datos
    /// </summary>
    public class EntityFrameworkManager
    {
        private static readonly object sqliteInitLock = new object();
        private static bool sqliteInitialized = false;

        #region Inicialización

        /// <summary>
        /// Inicializa Entity Framework Core y verifica la conexión a la base de datos
        /// </summary>
        /// <returns>True si la inicialización fue exitosa</returns>
        public static bool Initialize()
        {
            try
            {
                // Opens one short-lived context and asks EF Core whether the database is
                // reachable. The result is true only when CanConnect succeeds. Any exception while
                // building the context or connecting is logged and returned as false, not thrown,
                // so callers only need to check the boolean.
                using var context = CreateContext();
                // Ejecutar una consulta simple para verificar que la conexión funciona
                var canConnect = context.Database.CanConnect();
                if (canConnect)
                {
                    BRAVANIALogger.Info("EntityFrameworkManager", "ORM inicializado correctamente y conectado a la base de datos");
                }
                else
                {
                    BRAVANIALogger.Warning("EntityFrameworkManager", "No se pudo conectar a la base de datos con EF Core");
                }
                return canConnect;
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "Error al inicializar ORM", ex);
                return false;
            }
        }

        /// <summary>
        /// Crea un contexto de base de datos con opciones optimizadas
        /// Usa una connection string temporal si se proporciona
        /// </summary>
        public static DbContext CreateContext(string connectionStringTemp = null)
        {
            // Si se proporciona una connection string temporal, crear un contexto con esa connection string
            if (!string.IsNullOrEmpty(connectionStringTemp))
            {
                // A non-empty temporary connection string bypasses the context's own
                // configuration. Options are built here for SQLite with a 30-second command
                // timeout, and with sensitive-data logging and detailed errors off, so parameter
                // values stay out of EF logs. A null or empty string falls through to the
                // parameterless constructor, which configures itself. In both cases the context
                // type exposes the Devices, Subscriptions, Licenses and other sets used below, and
                // the caller owns and must dispose it.
                var optionsBuilder = new DbContextOptionsBuilder<DbContext>();
                optionsBuilder
                    .UseSqlite(connectionStringTemp, options =>
                    {
                        options.CommandTimeout(30);
                    })
                    .EnableSensitiveDataLogging(false)
                    .EnableDetailedErrors(false);
                return new DbContext(optionsBuilder.Options);
            }
            
            // Para otros casos, usar el config registrado con OnConfiguring
            return new DbContext();
        }

        #endregion

        #region Métodos para Dispositivos

        /// <summary>
        /// Obtiene todos los dispositivos de la base de datos usando EF Core
        /// </summary>
        /// <param name="connectionStringTemp">Connection string temporal (opcional)</param>
        public static List<Dictionary<string, object>> GetAllDevices(string connectionStringTemp = null)
        {
            // Holding the shared DatabaseManager.DatabaseLock stops this read from overlapping
            // with any other code that takes the same lock. A failure inside is logged and
            // reported as an empty list, so a caller cannot tell an error from a database that has
            // no devices.
            lock (DatabaseManager.DatabaseLock)
            {
                try
                {
                    return GetAllDevicesCore(connectionStringTemp);
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al obtener dispositivos de la base de datos", ex);
                    return new List<Dictionary<string, object>>();
                }
            }
        }

        /// <summary>
        /// Loads each device together with its subscription rows and each row's subscription type
        /// in a single no-tracking query. Rows whose Vendor equals the excluded value are filtered
        /// in SQL before loading. Each entity is then turned into a flat dictionary for the
        /// ViewModel layer: one entry per scalar property, plus one entry per subscription.
        /// </summary>
        private static List<Dictionary<string, object>> GetAllDevicesCore(string connectionStringTemp)
        {
            using var context = CreateContext(connectionStringTemp);
            // Filtrar dispositivos con Vendor "Ezviz" en SQL antes de cargar datos
            // Incluir suscripciones para que la UI pueda mostrar los checkboxes correctamente
            return context.Devices
                .Include(d => d.RelDevicesSubscriptions)
                .ThenInclude(ds => ds.IDSubscriptionNavigation)
                .Where(d => d.Vendor != "Ezviz")
                .AsNoTracking()
                .ToList()
                .Select(device =>
                {
                    // Only scalar properties become keys. Anything assignable to IEnumerable is
                    // dropped except string, which removes navigation collections such as
                    // RelDevicesSubscriptions from the dictionary. Property names are unique per
                    // type, so ToDictionary gets no duplicate keys here.
                    var dict = device.GetType().GetProperties()
                        .Where(p => !typeof(IEnumerable).IsAssignableFrom(p.PropertyType) || p.PropertyType == typeof(string))
                        .ToDictionary(p => p.Name, p =>
                        {
                            var value = p.GetValue(device);
                            
                            // Descifrar contraseña antes de devolver al ViewModel
                            if (p.Name == "Password" && value is string cryptedPassword && !string.IsNullOrEmpty(cryptedPassword))
                            {
                                try
                                {
                                    return EncryptManager.DecryptString(cryptedPassword);
                                }
                                catch (Exception decEx)
                                {
                                    // A value that fails to decrypt becomes an empty string, so
                                    // one bad row is logged without failing the whole list and the
                                    // UI never shows ciphertext.
                                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al desencriptar contraseña de dispositivo", decEx);
                                    return "";
                                }
                            }

                            // Null values become 0 for int? properties and an empty string for
                            // every other type, including other nullable value types such as bool?
                            // or DateTime?. Callers therefore never see null in these
                            // dictionaries.
                            return value ?? (p.PropertyType == typeof(int?) ? (object)0 : "");
                        });

                    // Añadir campos de suscripciones a nivel raíz del dispositivo
                    // Formato: "SubscribeTo" + NombreSuscripcion (ej: SubscribeToAlarmIn, SubscribeToMotionDetection)
                    if (device.RelDevicesSubscriptions != null)
                    {
                        // Subscriptions are added as extra root keys with the same SubscribeTo
                        // prefix that ExtractSubscriptionsFromViewModel reads back, which lets a
                        // device round-trip through the UI. Example: a row for type AlarmIn with
                        // IsSubscribed 1 gives dict["SubscribeToAlarmIn"] = 1. A null IsSubscribed
                        // gives 0. A key that matches an existing property name overwrites that
                        // entry.
                        foreach (var sub in device.RelDevicesSubscriptions)
                        {
                            if (sub?.IDSubscriptionNavigation != null)
                            {
                                string key = "SubscribeTo" + sub.IDSubscriptionNavigation.SubscriptionName;
                                dict[key] = sub.IsSubscribed ?? 0;
                            }
                        }
                    }

                    return dict;
                }).ToList();
            
        }

        /// <summary>
        /// Elimina un dispositivo de la base de datos usando EF Core
        /// </summary>
        public static void DeleteDevice(int deviceId)
        {
            // The lock is taken but no catch is added here, so a failed delete reaches the caller
            // after DeleteDeviceCore has rolled back and logged it.
            lock (DatabaseManager.DatabaseLock)
            {
                DeleteDeviceCore(deviceId);
            }
        }

        private static void DeleteDeviceCore(int deviceId)
        {
            using var context = CreateContext();
            using var transaction = context.Database.BeginTransaction();
            try
            {
                // Find looks the device up by primary key. An id that does not exist is not an
                // error: nothing is removed and the empty transaction still commits.
                var device = context.Devices.Find(deviceId);
                if (device != null)
                {
                    context.Devices.Remove(device);
                    context.SaveChanges();
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                BRAVANIALogger.Error("EntityFrameworkManager", $"Error al eliminar dispositivo {deviceId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Obtiene las suscripciones de un dispositivo usando EF Core
        /// Incluye todos los tipos de eventos disponibles
        /// </summary>
        public static Dictionary<string, int> GetDevicesubscriptions(int deviceId)
        {
            // Unlike GetAllDevices, exceptions from the query are not caught here and reach the
            // caller.
            lock (DatabaseManager.DatabaseLock)
            {
                return GetDevicesubscriptionsCore(deviceId);
            }
        }

        private static Dictionary<string, int> GetDevicesubscriptionsCore(int deviceId)
        {
            // Builds a left join from every subscription type to this device's relation rows, so
            // each known type appears in the result even when the device has no row for it.
            // Missing rows and null IsSubscribed both map to 0. Example: types AlarmIn and
            // VideoLoss, with only an AlarmIn row set to 1, give {AlarmIn: 1, VideoLoss: 0}.
            using var context = CreateContext();
            
            // Obtener directamente desde RelDevicesSubscriptions + Subscriptions
            var result = new Dictionary<string, int>();
            
            // Todas las suscripciones disponibles
            var allSubscriptions = context.Subscriptions
                .GroupJoin(
                    context.DevicesSubscriptions,
                    m => m.IDSubscription,
                    r => r.IDSubscription,
                    (m, joined) => new { m, joined }
                )
                .SelectMany(
                    x => x.joined.Where(r => r.IDDevice == deviceId).DefaultIfEmpty(),
                    (x, r) => new
                    {
                        SubscriptionName = x.m.SubscriptionName,
                        IsSubscribed = r != null ? r.IsSubscribed ?? 0 : 0
                    }
                )
                .ToList();
            
            // Assigning by indexer rather than Add means a repeated subscription name, or several
            // relation rows for the same type, does not throw: the last value enumerated wins.
            foreach (var item in allSubscriptions)
            {
                result[item.SubscriptionName] = item.IsSubscribed;
            }
                
            return result;
        }

        #endregion

        #region Métodos para Alarm In Video Matrix

        /// <summary>
        /// Obtiene datos de Alarm In Video Matrix usando EF Core
        /// </summary>
        /// <param name="internalDeviceID">ID interno del dispositivo</param>
        /// <param name="connectionStringTemp">Connection string temporal (opcional)</param>
        public static List<Dictionary<string, object>> GetAlarmInVideoMatrix(int internalDeviceID, string connectionStringTemp = null)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                return GetAlarmInVideoMatrixCore(internalDeviceID, connectionStringTemp);
            }
        }

        private static List<Dictionary<string, object>> GetAlarmInVideoMatrixCore(int internalDeviceID, string connectionStringTemp = null)
        {
            using var context = CreateContext(connectionStringTemp);
            // Rows are ordered by AlarmInNumber, which SaveAlarmInVideoMatrixEF assigns 1, 2, 3 in
            // the order of the ViewModel items. The list therefore comes back in the same order
            // the matrix was saved.
            var results = context.RelAlarmInVideos
                .Where(a => a.IDDevice == internalDeviceID)
                .OrderBy(a => a.AlarmInNumber)
                .AsNoTracking()
                .ToList();
            
            // Nullable columns are flattened to an empty string or 0. IDAlarmInVideo is kept so
            // the caller can pass it to GetChannelSelections for each alarm input.
            return results.Select(a => new Dictionary<string, object>
            {
                ["IDAlarmInVideo"] = a.IDAlarmInVideo,
                ["AlarmInNumber"] = a.AlarmInNumber,
                ["AlarmInName"] = a.AlarmInName        ?? "",
                ["NumAnalogChannels"] = a.NumAnalogChannels ?? 0,
                ["NumIPChannels"] = a.NumIPChannels    ?? 0
            }).ToList();
        }

        #endregion

        #region Métodos para Channel Selections

        /// <summary>
        /// Obtiene el estado de selección de canales usando EF Core
        /// </summary>
        /// <param name="alarmInVideoID">ID del alarm in video</param>
        /// <param name="connectionStringTemp">Connection string temporal (opcional)</param>
        public static List<Dictionary<string, object>> GetChannelSelections(int alarmInVideoID, string connectionStringTemp = null)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                return GetChannelSelectionsCore(alarmInVideoID, connectionStringTemp);
            }
        }

        private static List<Dictionary<string, object>> GetChannelSelectionsCore(int alarmInVideoID, string connectionStringTemp)
        {
            using var context = CreateContext(connectionStringTemp);
            // Selections are ordered by ChannelIndex, the 0-based position written by
            // SaveAlarmInVideoMatrixEF, so list position matches channel position.
            var results = context.RelChannelSelections
                .Where(c => c.IDAlarmInVideo == alarmInVideoID)
                .OrderBy(c => c.ChannelIndex)
                .AsNoTracking()
                .ToList();
            
            // IsSelected is stored as an integer. Only 1 becomes true, and 0, null or any other
            // value becomes false.
            return results.Select(c => new Dictionary<string, object>
            {
                ["ChannelIndex"] = c.ChannelIndex,
                ["IsSelected"] = c.IsSelected == 1
            }).ToList();
        }

        #endregion

        #region Métodos para Save Device

        /// <summary>
        /// Guarda un dispositivo completo incluyendo suscripciones y alarm in video matrix.
        /// Método todo-en-uno que extrae todos los datos de un ViewModel (objeto con propiedades del dispositivo)
        /// </summary>
        /// <param name="deviceViewModel">Objeto ViewModel que contiene todos los campos del dispositivo</param>
        public static void SaveDeviceComplete(object deviceViewModel)
        {
            // Unlike SaveDeviceSuscriptions, a null ViewModel is treated as a hard error and
            // throws after logging.
            if (deviceViewModel == null)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "SaveDeviceComplete: deviceViewModel es null");
                throw new ArgumentNullException(nameof(deviceViewModel));
            }

            // IDDevice is read before mapping so the method can tell an insert from an update
            // afterwards. A missing property, or one that does not hold an int, counts as 0 and so
            // as an insert.
            Type viewModelType = deviceViewModel.GetType();
            PropertyInfo idDeviceProperty = viewModelType.GetProperty("IDDevice");
            int originalId = (idDeviceProperty?.GetValue(deviceViewModel) is int id) ? id : 0;

            // Mapear propiedades del ViewModel al modelo
            EFDeviceModel deviceModel = MapViewModelToDevice(deviceViewModel);
            
            // Extraer suscripciones del ViewModel (bool?, bool?, etc.)
            var subscriptions = ExtractSubscriptionsFromViewModel(deviceViewModel);
            
            // Extraer VideoMatrix si existe
            object videoMatrix = viewModelType.GetProperty("VideoMatrix")?.GetValue(deviceViewModel);
            
            // Guardar dispositivo completo
            int newId = SaveDeviceInfo(deviceModel, subscriptions, videoMatrix);
            
            // Si fue inserción (ID era 0), actualizar el ViewModel con el nuevo ID para futuros usos
            if (originalId == 0 && newId > 0 && idDeviceProperty != null)
            {
                // Only after a successful insert, and only when the property exists, is the
                // generated key written back to the ViewModel. A later save of the same ViewModel
                // then updates that row instead of inserting a second one. If the save threw,
                // control never reaches this point.
                idDeviceProperty.SetValue(deviceViewModel, newId);
            }
        }

        /// <summary>
        /// Guarda un dispositivo completo incluyendo suscripciones y alarm in video matrix (wrapper para compatibilidad)
        /// </summary>
        public static int SaveDeviceInfo(EFDeviceModel device, 
                                        Dictionary<string, bool> subscriptions = null,
                                        object videoMatrix = null)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                return SaveDeviceInfoCore(device, subscriptions, videoMatrix);
            }
        }

        /// <summary>
        /// Runs every step on one context inside one transaction. The helpers call SaveChanges
        /// several times, but nothing is committed until step 4 completes; any exception rolls all
        /// of it back, is logged and is rethrown. The returned value is the device's key after
        /// insert or update.
        /// </summary>
        private static int SaveDeviceInfoCore(EFDeviceModel device, 
                                             Dictionary<string, bool> subscriptions,
                                             object videoMatrix)
        {
            using var context = CreateContext();
            using var transaction = context.Database.BeginTransaction();
            try
            {
                // 1. Encriptar contraseña
                if (!string.IsNullOrWhiteSpace(device.Password))
                {
                    // The password is encrypted in place on the passed model, so after this call
                    // the caller's EFDeviceModel holds ciphertext. A blank or whitespace password
                    // is stored as given without encryption.
                    device.Password = EncryptManager.EncryptString(device.Password);
                }
                // Establecer vendor por defecto si está vacío
                if (string.IsNullOrWhiteSpace(device.Vendor))
                {
                    // An empty Vendor is replaced with a fixed default string before the row is
                    // written.
                    device.Vendor = "Desconocido";
                }

                // 2. Insertar o actualizar dispositivo
                if (device.IDDevice == 0)
                {
                    // IDDevice 0 means insert. SaveChanges runs immediately so the
                    // database-generated key is present in device.IDDevice before the subscription
                    // and matrix steps use it as a foreign key.
                    context.Devices.Add(device);
                    context.SaveChanges();
                    
                    // Inicializar suscripciones predeterminadas SOLO si es inserción nueva
                    // Las suscripciones se guardan al final con los valores del modelo (bool?)
                    if (subscriptions == null)
                    {
                        // Default subscriptions, all active, are created only for a new device
                        // saved with no subscription dictionary, as SaveDeviceInfo allows. An
                        // empty dictionary is not null and skips this.
                        InitializeDefaultSubscriptionsEF(context, device.IDDevice);
                    }
                }
                else
                {
                    // Update marks every property of the model as modified, so each column is
                    // overwritten with the model's value. Properties the ViewModel did not supply
                    // are written with their default values.
                    context.Devices.Update(device);
                    context.SaveChanges();
                }

                // 3. Guardar suscripciones SIEMPRE si se proporcionan (con los valores del modelo)
                // IMPORTANTE: Si subscriptions != null, guardar con esos valores (true o false según lo configurado)
                if (subscriptions != null)
                {
                    // Only the names present in the dictionary are written. Subscriptions not
                    // mentioned keep their stored values.
                    SaveDeviceSubscriptionsEF(context, device.IDDevice, subscriptions);
                }

                // 4. Guardar alarm in video matrix
                if (videoMatrix != null)
                {
                    SaveAlarmInVideoMatrixEF(context, device.IDDevice, videoMatrix);
                }

                transaction.Commit();
                return device.IDDevice;
            }
            catch (Exception ex)
            {
                // Rolling back discards the device row and any partial subscription or matrix rows
                // together. The exception is rethrown so the caller sees the failure.
                transaction.Rollback();
                BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar dispositivo", ex);
                throw;
            }
        }

        /// <summary>
        /// Guarda o actualiza las suscripciones de eventos desde un ViewModel.
        /// </summary>
        public static void SaveDeviceSuscriptions(object deviceViewModel)
        {
            // A null ViewModel, or an IDDevice that is missing, not an int, or not positive, is
            // logged and ignored without throwing, because these subscriptions can only belong to
            // a device that already has a key.
            if (deviceViewModel == null)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "SaveDeviceSuscriptions: deviceViewModel es null");
                return;
            }

            object idDeviceValue = deviceViewModel.GetType().GetProperty("IDDevice")?.GetValue(deviceViewModel);
            int deviceId = (idDeviceValue is int id) ? id : 0;

            if (deviceId <= 0)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "SaveDeviceSuscriptions: IDDevice debe ser mayor que 0");
                return;
            }

            // Extraer suscripciones del ViewModel
            var subscriptions = ExtractSubscriptionsFromViewModel(deviceViewModel);
            // SaveDeviceSubscriptions takes the lock and opens its own transaction.
            SaveDeviceSubscriptions(deviceId, subscriptions);
        }

        /// <summary>
        /// Actualiza la VideoMatrix de un dispositivo existente desde un ViewModel.
        /// Método que busca el dispositivo por IDDevice y actualiza solo su VideoMatrix asociada
        /// sin modificar otros datos del dispositivo.
        /// </summary>
        public static void SaveDeviceVideoMatrix(object deviceViewModel)
        {
            // A null argument makes GetType throw. When IDDevice is missing, not positive or
            // VideoMatrix is null, the method returns without touching the database or logging.
            Type viewModelType = deviceViewModel.GetType();
            object idDeviceValue = viewModelType.GetProperty("IDDevice")?.GetValue(deviceViewModel);
            int deviceId = (idDeviceValue is int id) ? id : 0;

            if (deviceId > 0)
            {
                // Extraer VideoMatrix si existe
                object videoMatrix = viewModelType.GetProperty("VideoMatrix")?.GetValue(deviceViewModel);
                
                if (videoMatrix != null)
                {
                    // The lock is taken only once there is something to write. The matrix is saved
                    // in its own transaction and leaves the device row itself unchanged.
                    lock (DatabaseManager.DatabaseLock)
                    {
                        using var context = CreateContext();
                        using var transaction = context.Database.BeginTransaction();
                        try
                        {
                            SaveAlarmInVideoMatrixEF(context, deviceId, videoMatrix);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar VideoMatrix", ex);
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Guarda alarm in video matrix usando EF Core
        /// </summary>
        public static void SaveAlarmInVideoMatrix(int internalDeviceID, object videoMatrix)
        {
            // A standalone entry point for the matrix save. SaveAlarmInVideoMatrixEF itself
            // returns without writing for a non-positive id or a matrix with no items, and the
            // transaction then commits nothing.
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                try
                {
                    SaveAlarmInVideoMatrixEF(context, internalDeviceID, videoMatrix);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar Alarm In Video Matrix", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Inicializa suscripciones predeterminadas usando EF Core
        /// </summary>
        public static void InitializeDefaultSubscriptions(int deviceId)
        {
            // Adds any subscription types this device lacks, each active. Existing rows keep their
            // values, so calling it twice changes nothing the second time.
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                try
                {
                    InitializeDefaultSubscriptionsEF(context, deviceId);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", $"Error al inicializar suscripciones para dispositivo {deviceId}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Guarda las suscripciones de un dispositivo usando EF Core
        /// </summary>
        public static void SaveDeviceSubscriptions(int deviceId, Dictionary<string, bool> subscriptions)
        {
            // Upserts each named subscription in one transaction. Names that match no subscription
            // type are skipped without error.
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                try
                {
                    SaveDeviceSubscriptionsEF(context, deviceId, subscriptions);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", $"Error al guardar suscripciones para dispositivo {deviceId}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Actualiza una suscripción específica de un dispositivo usando EF Core
        /// </summary>
        public static void UpdateDeviceSubscription(int deviceId, string subscriptionName, bool isSubscribed)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                try
                {
                    // Resolves the subscription type by name first. An unknown name throws, which
                    // rolls back, logs and rethrows, so nothing is written for it.
                    var subscription = context.Subscriptions.FirstOrDefault(s => s.SubscriptionName == subscriptionName);
                    if (subscription == null)
                        throw new Exception($"Tipo de evento no encontrado: {subscriptionName}");

                    var subscriptionRelation = context.DevicesSubscriptions
                        .FirstOrDefault(ds => ds.IDDevice == deviceId && ds.IDSubscription == subscription.IDSubscription);

                    // Upsert: an existing relation row is changed in place, and otherwise a new
                    // row is added. The bool is stored as 1 or 0.
                    if (subscriptionRelation != null)
                    {
                        subscriptionRelation.IsSubscribed = isSubscribed ? 1 : 0;
                        context.DevicesSubscriptions.Update(subscriptionRelation);
                    }
                    else
                    {
                        var newRelation = new RelDevicesSubscription
                        {
                            IDDevice = deviceId,
                            IDSubscription = subscription.IDSubscription,
                            IsSubscribed = isSubscribed ? 1 : 0
                        };
                        context.DevicesSubscriptions.Add(newRelation);
                    }

                    context.SaveChanges();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", $"Error al actualizar suscripción {subscriptionName} para dispositivo {deviceId}", ex);
                    throw;
                }
            }
        }

        #endregion

        #region Manejo de Licencias Locales

        /// <summary>
        /// Obtiene la información de la licencia actual desde la base de datos local usando EF Core
        /// </summary>
        /// <returns>Diccionario con los datos de la licencia o null si no existe</returns>
        public static Dictionary<string, object> GetLicenseInfo()
        {
            // A failure is logged and returned as null, the same value used when no licence
            // exists, so callers treat both as having no usable licence.
            lock (DatabaseManager.DatabaseLock)
            {
                try
                {
                    return GetLicenseInfoCore();
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al obtener información de licencia", ex);
                    return null;
                }
            }
        }

        private static Dictionary<string, object> GetLicenseInfoCore()
        {
            using var context = CreateContext();
            // Picks the row with the highest IDLicense. SaveLicenseInfo deletes all rows before
            // inserting, so normally only one row exists.
            var license = context.Licenses
                .OrderByDescending(l => l.IDLicense)
                .AsNoTracking()
                .FirstOrDefault();

            if (license == null)
                return null;

            string decryptedLicenseNumber = "";
            string decryptedSecret = "";
            
            // Both decryptions share one try block. If the licence number fails, both values stay
            // empty. If only the secret fails, the decrypted number is kept and the secret stays
            // empty.
            try
            {
                decryptedLicenseNumber = !string.IsNullOrEmpty(license.LicenseNumber) 
                    ? EncryptManager.DecryptString(license.LicenseNumber) : "";
                decryptedSecret = !string.IsNullOrEmpty(license.Secret) 
                    ? EncryptManager.DecryptString(license.Secret) : "";
            }
            catch (Exception decEx)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "Error al desencriptar datos de licencia", decEx);
            }

            // Timestamps are returned as the stored strings in the dd/MM/yyyy HH:mm:ss format
            // written by SaveLicenseInfo, not as DateTime values. Null columns become 0 or an
            // empty string.
            return new Dictionary<string, object>
            {
                ["IDLicense"] = license.IDLicense,
                ["LicenseNumber"] = decryptedLicenseNumber,
                ["HasAutomaticUpdates"] = license.HasAutomaticUpdates ?? 0,
                ["Status"] = license.Status ?? 0,
                ["ApplicationId"] = license.ApplicationId ?? "",
                ["Secret"] = decryptedSecret,
                ["ExpirationTimestamp"] = license.ExpirationTimestamp ?? "",
                ["NextValidationTimestamp"] = license.NextValidationTimestamp ?? "",
                ["LastValidationTimestamp"] = license.LastValidationTimestamp ?? "",
                ["MaxOnlineValidationTimestamp"] = license.MaxOnlineValidationTimestamp ?? "",
                ["LicenseLastCheck"] = license.LicenseLastCheck ?? ""
            };
        }

        /// <summary>
        /// Obtiene las quotas de la última licencia insertada
        /// </summary>
        public static List<Dictionary<string, string>> GetLicenseQuotas()
        {
            // Exceptions are not caught here and reach the caller.
            lock (DatabaseManager.DatabaseLock)
            {
                return GetLicenseQuotasCore();
            }
        }

        private static List<Dictionary<string, string>> GetLicenseQuotasCore()
        {
            using var context = CreateContext();
            // Projecting only the key makes FirstOrDefault return 0 when the table is empty, and
            // that 0 is the sentinel for returning an empty list.
            var licenseId = context.Licenses
                .AsNoTracking()
                .OrderByDescending(l => l.IDLicense)
                .Select(l => l.IDLicense)
                .FirstOrDefault();

            if (licenseId == 0) return new List<Dictionary<string, string>>();

            // Each quota row becomes a two-entry dictionary with Key and Value, the same shape
            // SaveLicenseQuotas accepts, with nulls turned into empty strings.
            return context.LicenseQuota
                .Where(q => q.IDLicense == licenseId)
                .AsNoTracking()
                .AsEnumerable()
                .Select(q => new Dictionary<string, string>
                {
                    ["Key"] = q.QuotaKey ?? string.Empty,
                    ["Value"] = q.QuotaValue ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Guarda o actualiza la información de la licencia en la base de datos usando EF Core
        /// </summary>
        public static void SaveLicenseInfo(string licenseNumber, bool hasAutomaticUpdates, int status, string applicationId, 
                                          string secret, DateTime? expirationTimestamp, DateTime? nextValidationTimestamp, 
                                          DateTime? lastValidationTimestamp, DateTime? maxOnlineValidationTimestamp)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                // The old licence is removed with raw SQL inside the same transaction as the
                // insert, so the table never ends up empty after a failed save. Afterwards it
                // holds exactly one row. Null DateTime values are stored as empty strings, and the
                // licence number and secret are stored encrypted.
                try
                {
                    // Eliminar licencia anterior
                    context.Database.ExecuteSqlRaw("DELETE FROM t_license");

                    // Crear nueva licencia
                    var license = new EFLicenseModel
                    {
                        LicenseNumber = EncryptManager.EncryptString(licenseNumber),
                        HasAutomaticUpdates = hasAutomaticUpdates ? 1 : 0,
                        Status = status,
                        ApplicationId = applicationId ?? "",
                        Secret = EncryptManager.EncryptString(secret),
                        ExpirationTimestamp = expirationTimestamp?.ToString("dd/MM/yyyy HH:mm:ss") ?? "",
                        NextValidationTimestamp = nextValidationTimestamp?.ToString("dd/MM/yyyy HH:mm:ss") ?? "",
                        LastValidationTimestamp = lastValidationTimestamp?.ToString("dd/MM/yyyy HH:mm:ss") ?? "",
                        MaxOnlineValidationTimestamp = maxOnlineValidationTimestamp?.ToString("dd/MM/yyyy HH:mm:ss") ?? ""
                    };

                    context.Licenses.Add(license);
                    context.SaveChanges();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar licencia", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Guarda las quotas asociadas a una licencia
        /// </summary>
        public static void SaveLicenseQuotas(List<Dictionary<string, string>> quotas)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                // Quotas attach to the licence with the highest IDLicense. With no licence the
                // method throws, which rolls back, logs and rethrows.
                try
                {
                    // Obtener ID de la última licencia insertada
                    var license = context.Licenses.OrderByDescending(l => l.IDLicense).FirstOrDefault();
                    if (license == null)
                        throw new Exception("No existe licencia para guardar quotas");

                    // Eliminar quotas anteriores de esta licencia
                    var existingQuotas = context.LicenseQuota
                        .Where(q => q.IDLicense == license.IDLicense)
                        .ToList();
                    // Existing quotas of that licence are deleted first, so the passed list fully
                    // replaces them. The deletes and inserts commit together in the single
                    // SaveChanges below.
                    context.LicenseQuota.RemoveRange(existingQuotas);

                    // Insertar nuevas quotas
                    foreach (var quota in quotas)
                    {
                        // Dictionaries without both Key and Value are skipped rather than
                        // rejected. Repeated keys in the list are inserted as separate rows.
                        if (quota.ContainsKey("Key") && quota.ContainsKey("Value"))
                        {
                            var newQuota = new EFLicenseQuota
                            {
                                IDLicense = license.IDLicense,
                                QuotaKey = quota["Key"],
                                QuotaValue = quota["Value"]
                            };
                            context.LicenseQuota.Add(newQuota);
                        }
                    }

                    context.SaveChanges();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar quotas de licencia", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Actualiza licenseLastCheck con la fecha y hora actual en formato dd/MM/yyyy HH:mm:ss
        /// </summary>
        public static void LicenseUpdateLastCheck()
        {
            lock (DatabaseManager.DatabaseLock)
            {
                // This single update has no explicit transaction; its one SaveChanges commits on
                // its own. With no licence row the method does nothing. Errors are logged and
                // rethrown.
                using var context = CreateContext();
                try
                {
                    var license = context.Licenses.OrderByDescending(l => l.IDLicense).FirstOrDefault();
                    // The query is tracked, so setting the property and calling SaveChanges issues
                    // an UPDATE for this row. The stamp is taken from the UTC clock in the same
                    // string format the licence check parses.
                    if (license != null)
                    {
                        // Guardar en formato estándar dd/MM/yyyy HH:mm:ss
                        license.LicenseLastCheck = DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss");
                        context.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al actualizar LicenseLastCheck", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Verifica si han pasado menos de 30 días desde la última actualización de la licencia usando EF Core
        /// </summary>
        /// <returns>True si han pasado menos de 30 días</returns>
        public static bool CheckLastLicenseUpdate()
        {
            lock (DatabaseManager.DatabaseLock)
            {
                return CheckLastLicenseUpdateCore();
            }
        }

        /// <summary>
        /// Returns true only when both checks pass: the last check is no more than 30 days old, and
        /// the maximum online validation date is today or later. A missing licence, a blank or
        /// unparseable field, or any exception yields false.
        /// </summary>
        private static bool CheckLastLicenseUpdateCore()
        {
            using var context = CreateContext();
            try
            {
                var license = context.Licenses
                    .OrderByDescending(l => l.IDLicense)
                    .AsNoTracking()
                    .FirstOrDefault();

                if (license == null)
                    return false;

                bool isLastCheckValid = false;
                bool isExpirationValid = false;

                // Verificar fecha de última verificación de licencia (30 días máx)
                if (!string.IsNullOrWhiteSpace(license.LicenseLastCheck))
                {
                    // Parsing is exact and culture-invariant with dd/MM/yyyy HH:mm:ss. Any other
                    // shape fails TryParseExact and leaves this check false. Example: a last check
                    // 30.0 days ago passes, while one 30 days and 1 hour ago gives TotalDays above
                    // 30 and fails.
                    if (DateTime.TryParseExact(license.LicenseLastCheck.Trim(), "dd/MM/yyyy HH:mm:ss", 
                        System.Globalization.CultureInfo.InvariantCulture, 
                        System.Globalization.DateTimeStyles.None, out var lastCheck))
                    {
                        TimeSpan difference = DateTime.Now - lastCheck;
                        isLastCheckValid = difference.TotalDays <= 30;
                    }
                }

                // Verificar fecha máxima de validación online
                if (!string.IsNullOrWhiteSpace(license.MaxOnlineValidationTimestamp))
                {
                    if (DateTime.TryParseExact(license.MaxOnlineValidationTimestamp.Trim(), "dd/MM/yyyy HH:mm:ss", 
                        System.Globalization.CultureInfo.InvariantCulture, 
                        System.Globalization.DateTimeStyles.None, out var maxValidation))
                    {
                        // Only the date parts are compared, so a maximum validation timestamp of
                        // today at 00:00:00 still counts as valid for the whole day.
                        DateTime today = DateTime.Now.Date;
                        isExpirationValid = maxValidation.Date >= today;
                    }
                }

                return isLastCheckValid && isExpirationValid;
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("EntityFrameworkManager", "Error al verificar última actualización de licencia", ex);
                return false;
            }
        }

        #endregion

        #region Métodos privados de EF

        private static void InitializeDefaultSubscriptionsEF(DbContext context, int deviceId)
        {
            // Subscription types are loaded once. Each type is then checked against the database
            // for an existing relation row of this device, and only missing rows are added, with
            // IsSubscribed 1.
            var allSubscriptions = context.Subscriptions.ToList();
            
            foreach (var subscription in allSubscriptions)
            {
                // Verificar si ya existe la suscripción
                var existing = context.DevicesSubscriptions
                    .FirstOrDefault(ds => ds.IDDevice == deviceId && ds.IDSubscription == subscription.IDSubscription);
                
                // Si no existe, crearla con valor predeterminado 1 (activa)
                if (existing == null)
                {
                    var relation = new RelDevicesSubscription
                    {
                        IDDevice = deviceId,
                        IDSubscription = subscription.IDSubscription,
                        IsSubscribed = 1
                    };
                    context.DevicesSubscriptions.Add(relation);
                }
            }
            
            // One SaveChanges writes all new rows. Within a transaction opened by the caller they
            // commit only when that caller commits.
            context.SaveChanges();
        }

        /// <summary>
        /// Builds a name-to-id map of all subscription types, then upserts one relation row per
        /// dictionary entry whose name is known. Unknown names are ignored. Example: {AlarmIn:
        /// false} sets the device's AlarmIn row to 0, or inserts it with 0. A duplicate
        /// SubscriptionName in the table makes ToDictionary throw.
        /// </summary>
        private static void SaveDeviceSubscriptionsEF(DbContext context, int deviceId, Dictionary<string, bool> subscriptions)
        {
            // Mapear nombres de suscripciones a IDs
            var subscriptionMap = context.Subscriptions
                .ToDictionary(s => s.SubscriptionName, s => s.IDSubscription);

            foreach (var sub in subscriptions)
            {
                if (subscriptionMap.TryGetValue(sub.Key, out int subscriptionId))
                {
                    var existing = context.DevicesSubscriptions
                        .FirstOrDefault(ds => ds.IDDevice == deviceId && ds.IDSubscription == subscriptionId);

                    // The existing row is tracked, so changing IsSubscribed is enough for
                    // SaveChanges to update it; no explicit Update call is needed.
                    if (existing != null)
                    {
                        existing.IsSubscribed = sub.Value ? 1 : 0;
                    }
                    else
                    {
                        var relation = new RelDevicesSubscription
                        {
                            IDDevice = deviceId,
                            IDSubscription = subscriptionId,
                            IsSubscribed = sub.Value ? 1 : 0
                        };
                        context.DevicesSubscriptions.Add(relation);
                    }
                }
            }

            context.SaveChanges();
        }

        private static void SaveAlarmInVideoMatrixEF(DbContext context, int deviceId, object videoMatrix)
        {
            // Takes the matrix by reflection. It needs a public Items list, with one element per
            // alarm input, and optional private int fields numAnalogChannels and numIPChannels. A
            // missing or empty Items list, or a non-positive device id, writes nothing.
            if (videoMatrix == null || deviceId <= 0)
                return;

            IList items = videoMatrix.GetType().GetProperty("Items")?.GetValue(videoMatrix) as IList;
            
            if (items == null || items.Count == 0)
                return;

            // Obtener los valores de las propiedades privadas numAnalogChannels y numIPChannels
            var analogField = videoMatrix.GetType().GetField("numAnalogChannels", BindingFlags.NonPublic | BindingFlags.Instance);
            var ipField = videoMatrix.GetType().GetField("numIPChannels", BindingFlags.NonPublic | BindingFlags.Instance);
            
            // A missing channel-count field counts as 0. Both counts are copied onto every
            // alarm-input row, because they describe the whole matrix rather than one input.
            int numAnalogChannels = analogField != null ? (int)analogField.GetValue(videoMatrix) : 0;
            int numIPChannels = ipField != null ? (int)ipField.GetValue(videoMatrix) : 0;

            // Primero crear todas las entradas de alarma
            int alarmInIndex = 1;
            // Items are matched to rows by position, so AlarmInNumber is 1 for the first item, 2
            // for the second, and so on. Rows are upserted by (device, AlarmInNumber). Existing
            // rows with numbers beyond the item count are left in place.
            foreach (var item in items)
            {
                // An item with no AlarmInName property, or a null one, gets a generated name from
                // its 1-based position, for example the third item gets the name for input 3.
                string alarmInName = item.GetType().GetProperty("AlarmInName")?.GetValue(item)?.ToString() ?? $"Alarm Input {alarmInIndex}";

                var existingAlarm = context.RelAlarmInVideos
                    .FirstOrDefault(a => a.IDDevice == deviceId && a.AlarmInNumber == alarmInIndex);

                if (existingAlarm == null)
                {
                    existingAlarm = new EFRelAlarmInVideo
                    {
                        IDDevice = deviceId,
                        AlarmInNumber = alarmInIndex
                    };
                    context.RelAlarmInVideos.Add(existingAlarm);
                }

                existingAlarm.AlarmInName = alarmInName;
                existingAlarm.NumAnalogChannels = numAnalogChannels;
                existingAlarm.NumIPChannels = numIPChannels;
                
                alarmInIndex++;
            }
            
            // SaveChanges para generar los IDAlarmInVideo
            context.SaveChanges();
            
            // Ahora guardar las selecciones de canales
            alarmInIndex = 1;
            // The SaveChanges above runs before this second pass so newly added rows have their
            // database-generated IDAlarmInVideo. The channel selections below need that value as
            // their foreign key. This loop re-queries each row by device and number.
            foreach (var item in items)
            {
                var existingAlarm = context.RelAlarmInVideos
                    .FirstOrDefault(a => a.IDDevice == deviceId && a.AlarmInNumber == alarmInIndex);
                
                // A row that cannot be found after saving is logged and skipped. The index still
                // advances so later items stay aligned with their numbers.
                if (existingAlarm == null)
                {
                    BRAVANIALogger.Error("EntityFrameworkManager", $"SaveAlarmInVideoMatrixEF: no se encontró RelAlarmInVideo para deviceId={deviceId}, AlarmInNumber={alarmInIndex}");
                    alarmInIndex++;
                    continue;
                }
                
                // Limpiar selecciones anteriores de ESTE alarmInVideo
                var oldSelections = context.RelChannelSelections
                    .Where(c => c.IDAlarmInVideo == existingAlarm.IDAlarmInVideo);
                // All previous selections for this alarm input are removed, so the item's
                // ChannelsSelected list fully replaces them rather than being merged.
                context.RelChannelSelections.RemoveRange(oldSelections);
                
                // Guardar selecciones de canales usando el IDAlarmInVideo correcto
                var channelsSelected = item.GetType().GetProperty("ChannelsSelected")?.GetValue(item) as IList;
                if (channelsSelected != null)
                {
                    // ChannelIndex is the 0-based list position and each element must be a bool,
                    // otherwise the cast throws and the caller's transaction rolls back. Example:
                    // second item with [true, false, true] gives rows for AlarmInNumber 2 with (0,
                    // 1), (1, 0), (2, 1).
                    for (int j = 0; j < channelsSelected.Count; j++)
                    {
                        var channelSelection = new EFRelChannelSelection
                        {
                            IDAlarmInVideo = existingAlarm.IDAlarmInVideo,
                            ChannelIndex = j,
                            IsSelected = (bool)channelsSelected[j] ? 1 : 0
                        };
                        context.RelChannelSelections.Add(channelSelection);
                    }
                }
                
                alarmInIndex++;
            }
            
            // SaveChanges final para guardar las selecciones
            context.SaveChanges();
        }

        #endregion

        #region Métodos de Mapeo ViewModel ↔ Modelo

        /// <summary>
        /// Mapea propiedades de un objeto ViewModel a un modelo del dispositivo EF.
        /// Copia todas las propiedades comunes entre ambos tipos usando convert.
        /// </summary>
        private static EFDeviceModel MapViewModelToDevice(object deviceViewModel)
        {
            // Starts from a new model with default values and copies each writable model property
            // from the ViewModel property of the same name. Type conversion uses
            // Convert.ChangeType.
            if (deviceViewModel == null)
                throw new ArgumentNullException(nameof(deviceViewModel));

            var deviceModel = new EFDeviceModel();
            Type deviceType = typeof(EFDeviceModel);
            Type viewModelType = deviceViewModel.GetType();
            PropertyInfo[] deviceProperties = deviceType.GetProperties();

            foreach (var devProp in deviceProperties)
            {
                if (!devProp.CanWrite)
                    continue;

                // Matching is by name only. ViewModel properties with no counterpart are ignored,
                // and model properties with no counterpart keep their defaults, which an update
                // then writes to the database.
                var vmProp = viewModelType.GetProperty(devProp.Name);
                if (vmProp == null)
                    continue;

                object vmValue = vmProp.GetValue(deviceViewModel);
                // A null ViewModel value is not copied, so the model property stays at its
                // default. For a nullable model property that default is null.
                if (vmValue != null)
                {
                    // Nullable model properties are converted to their underlying type, because
                    // Convert.ChangeType cannot target Nullable<T>. Example: a ViewModel bool true
                    // copied into an int? property converts to int 1, which then boxes into the
                    // int?.
                    Type conversionType = Nullable.GetUnderlyingType(devProp.PropertyType) ?? devProp.PropertyType;
                    try
                    {
                        devProp.SetValue(deviceModel, Convert.ChangeType(vmValue, conversionType));
                    }
                    catch (Exception ex)
                    {
                        // A value that cannot be converted is logged and that property left at its
                        // default. The mapping continues, so one bad field does not stop the save.
                        BRAVANIALogger.Error("EntityFrameworkManager", $"MapViewModelToDevice: error al mapear propiedad {devProp.Name} desde {vmValue?.GetType().Name}", ex);
                    }
                }
            }

            return deviceModel;
        }

        /// <summary>
        /// Extrae las suscripciones de eventos desde las propiedades bool? del ViewModel.
        /// </summary>
        public static Dictionary<string, bool> ExtractSubscriptionsFromViewModel(object deviceViewModel)
        {
            // A null ViewModel gives an empty dictionary, so callers never receive null from this
            // method.
            if (deviceViewModel == null)
                return new Dictionary<string, bool>();

            var subscriptions = new Dictionary<string, bool>();
            Type viewModelType = deviceViewModel.GetType();

            // Fixed list of ViewModel properties, each with the subscription-type name it writes
            // to. Each key is the SubscribeTo prefix followed by the name, the same scheme
            // GetAllDevicesCore uses when it flattens subscriptions for the UI.
            var subscriptionMappings = new Dictionary<string, string>
            {
                { "SubscribeToConnectionStatus", "ConnectionStatus" },
                { "SubscribeToAlarmIn", "AlarmIn" },
                { "SubscribeToHDDEvent", "HDDEvent" },
                { "SubscribeToVideoLoss", "VideoLoss" },
                { "SubscribeToVideoMasking", "VideoMasking" },
                { "SubscribeToMotionDetection", "MotionDetection" },
                { "SubscribeToLineCrossing", "LineCrossing" },
                { "SubscribeToEnterRegion", "EnterRegion" },
                { "SubscribeToIntrusion", "Intrusion" },
                { "SubscribeToExitRegion", "ExitRegion" }
            };

            foreach (var mapping in subscriptionMappings)
            {
                // A missing property or a null value leaves that subscription out of the result,
                // so a later save does not touch its stored state. Convert.ToBoolean accepts bool
                // as well as numbers, where 0 is false and any other number is true.
                PropertyInfo propInfo = viewModelType.GetProperty(mapping.Key);
                if (propInfo != null)
                {
                    object value = propInfo.GetValue(deviceViewModel);
                    if (value != null)
                    {
                        subscriptions[mapping.Value] = Convert.ToBoolean(value);
                    }
                }
            }

            return subscriptions;
        }

        #endregion

        #region Methods de Server Config

        /// <summary>
        /// Guarda o actualiza la configuración del servidor en la base de datos.
        /// </summary>
        public static void SaveServerConfig(string serverAddress, int serverPort, int serverGatewayID, int serverCommType,
            string serverTestID, int serverTestFrequency, string localLogPath, string localRecPath, 
            bool syslogEnabled, int selectedServer)
        {
            lock (DatabaseManager.DatabaseLock)
            {
                using var context = CreateContext();
                using var transaction = context.Database.BeginTransaction();
                try
                {
                    // Eliminar todas las configuraciones anteriores y reiniciar contador de IDs
                    context.Database.ExecuteSqlRaw("DELETE FROM t_server");
                    // Removing the table's entry from sqlite_sequence resets SQLite's
                    // AUTOINCREMENT counter, so the single new row gets the first id again instead
                    // of a growing one. Both deletes and the insert share the transaction, so a
                    // failed save leaves the previous configuration in place.
                    context.Database.ExecuteSqlRaw("DELETE FROM sqlite_sequence WHERE name='t_server'");

                    // Null strings are stored as empty strings and the syslog flag as 1 or 0.
                    // GetServerConfig reverses these defaults when it reads.
                    var serverModel = new EFServerModel
                    {
                        ServerAddress = serverAddress ?? "",
                        ServerPort = serverPort,
                        ServerGatewayID = serverGatewayID,
                        ServerCommType = serverCommType,
                        ServerTestID = serverTestID ?? "",
                        ServerTestFrequency = serverTestFrequency,
                        LocalLogPath = localLogPath ?? "",
                        LocalRecPath = localRecPath ?? "",
                        SyslogEnabled = syslogEnabled ? 1 : 0,
                        SelectedServer = selectedServer
                    };

                    context.Servers.Add(serverModel);
                    context.SaveChanges();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al guardar configuración de servidor", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Obtiene la configuración del servidor actual desde la base de datos.
        /// </summary>
        /// <returns>Diccionario con los datos de la configuración o null si no existe</returns>
        public static Dictionary<string, object> GetServerConfig()
        {
            // Returns null both when no configuration row exists and when reading fails. The
            // failure case is logged here and also inside GetServerConfigCore.
            lock (DatabaseManager.DatabaseLock)
            {
                try
                {
                    return GetServerConfigCore();
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error("EntityFrameworkManager", "Error al obtener configuración de servidor", ex);
                    return null;
                }
            }
        }

        private static Dictionary<string, object> GetServerConfigCore()
        {
            using var context = CreateContext();
            try
            {
                // Takes the row with the highest IDServer. SaveServerConfig keeps only one row, so
                // normally that is the only one.
                var server = context.Servers
                    .OrderByDescending(s => s.IDServer)
                    .AsNoTracking()
                    .FirstOrDefault();

                if (server == null)
                    return null;

                // Nullable columns become 0 or an empty string. SyslogEnabled is returned as the
                // stored integer, not as a bool.
                return new Dictionary<string, object>
                {
                    ["IDServer"] = server.IDServer,
                    ["ServerAddress"] = server.ServerAddress ?? "",
                    ["ServerPort"] = server.ServerPort ?? 0,
                    ["ServerGatewayID"] = server.ServerGatewayID ?? 0,
                    ["ServerCommType"] = server.ServerCommType ?? 0,
                    ["ServerTestID"] = server.ServerTestID ?? "",
                    ["ServerTestFrequency"] = server.ServerTestFrequency ?? 0,
                    ["LocalLogPath"] = server.LocalLogPath ?? "",
                    ["LocalRecPath"] = server.LocalRecPath ?? "",
                    ["SyslogEnabled"] = server.SyslogEnabled ?? 0,
                    ["SelectedServer"] = server.SelectedServer ?? 0
                };
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the public wrapper can turn the failure into a null
                // result.
                BRAVANIALogger.Error("EntityFrameworkManager", "Error al obtener configuración de servidor", ex);
                throw;
            }
        }

        #endregion
    }
}
