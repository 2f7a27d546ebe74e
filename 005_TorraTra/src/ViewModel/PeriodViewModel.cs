/*
 * Holds one editable schedule as a protobuf-serializable view model and keeps every per-type field
 * in one private struct, so an edit can be saved and restored by copying a single value. Bound
 * properties write into that struct and raise PropertyChanged only when a value really changes.
 * Period builds the matching Period object from the fields of the current type. BeginEdit must
 * come before CancelEdit or EndEdit for either to do anything, and validation is offered both as a
 * whole-object check and per property through IDataErrorInfo.
 */
using ProtoBuf;
using TorraTra.Model.Periods;
using TorraTra.Properties;
using System;
using System.ComponentModel;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// Clase ViewModel para seleccionar diferentes periodos
    /// </summary>
    [ProtoContract]
    [Obsolete("No borrar esta clase hasta no estar seguro que todos los clientes están con bbdd.")]
    public class PeriodViewModel : IDataErrorInfo, INotifyPropertyChanged, IEditableObject
    {
        /// <summary>
        /// ID del periodo (Quiere servir para ordenar la lista de periodos y que se muestren en una lista ordenados por creación)
        /// </summary>
        [ProtoMember(1)]
        public int ID { get; private set; }

        /// <summary>
        /// Descripción del periodo
        /// </summary>
        public string Description => string.Format("P{0} - {1}", ID, Period.ToString());

        #region Propiedades encapsuladas en una estructura auxiliar para simplificar la implementación de la edición
        /// <summary>
        /// Being a value type, the struct is copied whole on assignment; BeginEdit relies on this
        /// to take a snapshot of all eight fields in one step.
        /// </summary>
        [ProtoContract]
        private struct PeriodSettings
        {
            /// <summary>
            /// IsRequired makes protobuf-net write the type even when it holds the enum's zero
            /// value, which it would otherwise leave out of the output.
            /// </summary>
            [ProtoMember(1, IsRequired = true)]
            internal PeriodType type;

            [ProtoMember(2)]
            internal int minutely_minutes;

            [ProtoMember(3)]
            internal int hourly_hours;

            [ProtoMember(4)]
            internal int daily_hour;

            [ProtoMember(5)]
            internal int daily_minutes;

            [ProtoMember(6)]
            internal DayOfWeek weekly_dayOfWeek;

            [ProtoMember(7)]
            internal int weekly_hour;

            [ProtoMember(8)]
            internal int weekly_minutes;
        }

        /// <summary>
        /// Only this field and ID carry protobuf members, so the edit snapshot and the edit flag
        /// are not stored.
        /// </summary>
        [ProtoMember(2)]
        private PeriodSettings periodSettings;

        /// <summary>
        /// Holds the copy taken by BeginEdit; outside an edit it is reset to an all-default struct.
        /// </summary>
        private PeriodSettings backupSettings;

        /// <summary>
        /// Stops a second BeginEdit from overwriting the first snapshot, and makes CancelEdit and
        /// EndEdit no-ops when no edit is open.
        /// </summary>
        private bool isInEditMode;
        #endregion

        #region MVVM interface
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Comienzo de la edición de las propiedades del objeto.
        /// </summary>
        public void BeginEdit()
        {
            // A repeated BeginEdit without EndEdit or CancelEdit keeps the original snapshot, so
            // cancelling still returns to the state before the first call.
            if (isInEditMode == false)
            {
                // Struct assignment copies the values, so later setter writes into periodSettings
                // leave the backup untouched.
                backupSettings = periodSettings;
                isInEditMode = true;
            }
        }

        /// <summary>
        /// Cancelación de los cambios en la edición.
        /// </summary>
        public void CancelEdit()
        {
            if (isInEditMode == true)
            {
                // Restoring through the properties, not by assigning the struct back, raises
                // PropertyChanged for each field that differs, so bound controls show the restored
                // values; a direct struct assignment would leave the view showing the discarded
                // ones.
                PeriodType = backupSettings.type;
                Minutely_minutes = backupSettings.minutely_minutes;
                Hourly_hours = backupSettings.hourly_hours;
                Daily_hour = backupSettings.daily_hour;
                Daily_minutes = backupSettings.daily_minutes;
                Weekly_dayOfWeek = backupSettings.weekly_dayOfWeek;
                Weekly_hour = backupSettings.weekly_hour;
                Weekly_minutes = backupSettings.weekly_minutes;

                // Clearing the backup and the flag closes the edit; another CancelEdit does
                // nothing until BeginEdit is called again.
                backupSettings = new PeriodSettings();
                isInEditMode = false;
            }
        }

        /// <summary>
        /// Fin de la edición de las propiedades del objeto.
        /// </summary>
        public void EndEdit()
        {
            if (isInEditMode == true)
            {
                // Accepting only drops the snapshot, because the setters have already written the
                // edited values into periodSettings.
                backupSettings = new PeriodSettings();
                isInEditMode = false;
            }
        }

        /// <summary>
        /// Tipo de periodo
        /// </summary>
        public PeriodType PeriodType
        {
            get => periodSettings.type;
            set
            {
                // The equality check suppresses notifications when a binding writes back the same
                // value; each setter below follows the same pattern.
                if (value != periodSettings.type)
                {
                    periodSettings.type = value;
                    OnPropertyChanged(nameof(PeriodType));
                }
            }
        }

        /// <summary>
        /// Minutos de diferencia. Tiene sentido solo para PeriodType Minutely
        /// </summary>
        public int Minutely_minutes
        {
            get => periodSettings.minutely_minutes;
            set
            {
                if (value != periodSettings.minutely_minutes)
                {
                    periodSettings.minutely_minutes = value;
                    OnPropertyChanged(nameof(Minutely_minutes));
                }
            }
        }

        /// <summary>
        /// Horas de diferencia. Tiene sentido solo para PeriodType Hourly
        /// </summary>
        public int Hourly_hours
        {
            get => periodSettings.hourly_hours;
            set
            {
                if (value != periodSettings.hourly_hours)
                {
                    periodSettings.hourly_hours = value;
                    OnPropertyChanged(nameof(Hourly_hours));
                }
            }
        }

        /// <summary>
        /// Hora del día. Tiene sentido solo para PeriodType Daily
        /// </summary>
        public int Daily_hour
        {
            get => periodSettings.daily_hour;
            set
            {
                if (value != periodSettings.daily_hour)
                {
                    periodSettings.daily_hour = value;
                    OnPropertyChanged(nameof(Daily_hour));
                }
            }
        }

        /// <summary>
        /// Minutos of the hour. Tiene sentido solo para PeriodType Daily
        /// </summary>
        public int Daily_minutes
        {
            get => periodSettings.daily_minutes;
            set
            {
                if (value != periodSettings.daily_minutes)
                {
                    periodSettings.daily_minutes = value;
                    OnPropertyChanged(nameof(Daily_minutes));
                }
            }
        }

        /// <summary>
        /// Día de la semana. Tiene sentido solo para PeriodType Weekly
        /// </summary>
        public DayOfWeek Weekly_dayOfWeek
        {
            get => periodSettings.weekly_dayOfWeek;
            set
            {
                if (value != periodSettings.weekly_dayOfWeek)
                {
                    periodSettings.weekly_dayOfWeek = value;
                    OnPropertyChanged(nameof(Weekly_dayOfWeek));
                }
            }
        }

        /// <summary>
        /// Hora del día. Tiene sentido solo para PeriodType Weekly
        /// </summary>
        public int Weekly_hour
        {
            get => periodSettings.weekly_hour;
            set
            {
                if (value != periodSettings.weekly_hour)
                {
                    periodSettings.weekly_hour = value;
                    OnPropertyChanged(nameof(Weekly_hour));
                }
            }
        }

        /// <summary>
        /// Minutos of the hour. Tiene sentido solo para PeriodType Weekly
        /// </summary>
        public int Weekly_minutes
        {
            get => periodSettings.weekly_minutes;
            set
            {
                if (value != periodSettings.weekly_minutes)
                {
                    periodSettings.weekly_minutes = value;
                    OnPropertyChanged(nameof(Weekly_minutes));
                }
            }
        }

        /// <summary>
        /// Instancia del periodo en base a los datos del ViewModel
        /// </summary>
        public Period Period
        {
            get
            {
                // Starts as null, so a type outside the six listed cases yields a null Period.
                Period period = default;
                // Only the fields of the current type are read. Example: Daily with daily_hour 8
                // and daily_minutes 30 builds new Daily(8, 30), while the weekly and minutely
                // fields are ignored but kept, so switching the type back brings their earlier
                // values back.
                switch (periodSettings.type)
                {
                    case PeriodType.Always:
                        period = new Always();
                        break;
                    case PeriodType.Minutely:
                        period = new Minutely(periodSettings.minutely_minutes);
                        break;
                    case PeriodType.Hourly:
                        period = new Hourly(periodSettings.hourly_hours);
                        break;
                    case PeriodType.Daily:
                        period = new Daily(periodSettings.daily_hour, periodSettings.daily_minutes);
                        break;
                    case PeriodType.Weekly:
                        period = new Weekly(periodSettings.weekly_dayOfWeek, periodSettings.weekly_hour, periodSettings.weekly_minutes);
                        break;
                    case PeriodType.Never:
                        period = new Never();
                        break;
                }
                // A new Period is built on every read, so each evaluation of Description creates a
                // fresh instance.
                return period;
            }
        }
        
        #endregion

        /// <summary>
        /// Constructor por defecto
        /// Solo previsto para deserializar en Protobuf
        /// </summary>
        public PeriodViewModel()
        {
            // A new object is Never, but the other types start from usable values (5 minutes, 1
            // hour, midnight on Monday) when the user switches type.
            periodSettings = new PeriodSettings
            {
                type = PeriodType.Never,
                minutely_minutes = 5,
                hourly_hours = 1,
                daily_hour = 0,
                daily_minutes = 0,
                weekly_dayOfWeek = DayOfWeek.Monday,
                weekly_hour = 0,
                weekly_minutes = 0
            };
            // Stays all-default until BeginEdit copies periodSettings into it.
            backupSettings = new PeriodSettings();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PeriodViewModel(int ID)
            : this()
        {
            // ID has a private setter, so only the constructors and protobuf deserialization
            // assign it.
            this.ID = ID;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public PeriodViewModel(int ID, PeriodType type)
            : this()
        {
            this.ID = ID;
            // Goes through the setter, so passing Never, which the chained constructor already
            // set, raises no notification.
            this.PeriodType = type;
        }

        /// <summary>
        /// Valida que los datos son consistentes
        /// </summary>
        /// <returns></returns>
        public bool ValidateData()
        {
            // Stays false for a type outside the handled cases, which therefore counts as invalid.
            bool ret = false;
            switch (periodSettings.type)
            {
                case PeriodType.Always:
                case PeriodType.Minutely:
                case PeriodType.Hourly:
                // These four types pass without any check of their fields, so Minutely and Hourly
                // intervals are not range-checked here.
                case PeriodType.Never:
                    ret = true;
                    break;
                case PeriodType.Daily:
                    // Hour must be 0 to 23 and minutes 0 to 59; for example 24:00 fails because 24
                    // < 24 is false, while 23:59 passes.
                    ret = ((periodSettings.daily_hour >= 0) && (periodSettings.daily_hour < 24) && (periodSettings.daily_minutes >= 0) && (periodSettings.daily_minutes < 60));
                    break;
                case PeriodType.Weekly:
                    ret = ((periodSettings.weekly_hour >= 0) && (periodSettings.weekly_hour < 24) && (periodSettings.weekly_minutes >= 0) && (periodSettings.weekly_minutes < 60));
                    break;
            }
            return ret;
        }

        #region Interfaz de IDataErrorInfo
        /// <summary>
        /// Solo devuelve null porque es inútil implementarlo en el ViewModel porque los Label 
        /// de error se insertan individualmente con cada elemento TextBox que queremos que muestre el error.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Propiedad indexada propia de la interfaz IDataErrorInfo. Devuelve solo el error relacionado con columnName
        /// </summary>
        /// <param name="columnName">Propiedad de la que queremos el error. Si el valor no es válido no devolveremos nada</param>
        public string this[string columnName]
        {
            get
            {
                // Null means no error for the bound property.
                string strErrorMessage = null;
                // Property names are matched as literal strings, so other properties,
                // Minutely_minutes and Hourly_hours among them, never report an error. The checks
                // ignore the current PeriodType: an out-of-range weekly hour is flagged even while
                // Daily is selected, unlike ValidateData, which checks only the active type.
                switch (columnName)
                {
                    case "Daily_hour":
                        // The bound > 23 matches < 24 in ValidateData, so both checks accept the
                        // same hours; the minute checks agree the same way.
                        if ((periodSettings.daily_hour < 0) || (periodSettings.daily_hour > 23))
                            strErrorMessage = Resources.PeriodCfgErrorHours;
                        break;
                    case "Daily_minutes":
                        if ((periodSettings.daily_minutes < 0) || (periodSettings.daily_minutes > 59))
                            strErrorMessage = Resources.PeriodCfgErrorMinutes;
                        break;
                    case "Weekly_hour":
                        if ((periodSettings.weekly_hour < 0) || (periodSettings.weekly_hour > 23))
                            strErrorMessage = Resources.PeriodCfgErrorHours;
                        break;
                    case "Weekly_minutes":
                        if ((periodSettings.weekly_minutes < 0) || (periodSettings.weekly_minutes > 59))
                            strErrorMessage = Resources.PeriodCfgErrorMinutes;
                        break;
                }
                return strErrorMessage;
            }
        }
        #endregion

        /// <summary>
        /// Notificamos a la vista que una propiedad ha cambiado
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
