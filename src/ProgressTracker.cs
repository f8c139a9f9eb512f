/*
 * Passes migration progress to caller-supplied delegates and tags each update with a channel
 * number: 1 for entity progress and description, 2 for data progress and description, 3 for the
 * created count and 4 for the updated count. Percentages are the floor of current * 100 / total,
 * and 0 is sent when the total is zero or the current value exceeds it. Data-level pushes happen
 * only when the data counter is a multiple of 50. RefreshDataView pushes the full data state
 * without that check.
 */
namespace CrmToOnlineExecutable
{
    using System;

    public class ProgressTracker
    {
        #region Constants

        /// <summary>
        /// Data channels are pushed only when the data counter is a multiple of this value.
        /// </summary>
        private const int DataUpdateSize = 50;

        #endregion

        #region Private Vars

        private int _currentOnEntity;
        private int _totalOnEntity;

        private int _currentOnData;
        private int _totalOnData;

        private int _createdData;
        private int _updatedData;


        private string _entityDescription;
        private string _dataDescription;

        private readonly SetProgressDescription _descriptionSetter;
        private readonly SetProgressValue _valueSetter;

        #endregion

        public int CurrentOnEntity
        {
            get => _currentOnEntity; 
            set
            {
                _currentOnEntity = value;
                if (_totalOnEntity != 0 && _currentOnEntity <= _totalOnEntity)
                {
                    // For example, 37 of 200 gives 3700 / 200 = 18.5, which is floored to 18.
                    _valueSetter(((int) Math.Floor((double) (_currentOnEntity * 100) / _totalOnEntity)), 1);
                }
                else
                {
                    _valueSetter(0, 1);
                }
            }
        }

        public int TotalOnEntity
        {
            get => _totalOnEntity;
            set
            {
                _totalOnEntity = value;
                // Resetting the counter also pushes the new percentage on channel 1.
                CurrentOnEntity = 0;
            }
        }

        public int CurrentOnData
        {
            get => _currentOnData;
            set
            {
                _currentOnData = value;
                // This passes at 0, 50, 100 and so on, so a reset of the total, which sets the
                // counter to 0, always recalculates.
                if (CurrentOnData % DataUpdateSize == 0)
                {
                    CalculateProgress();
                }
            }
        }

        public void CalculateProgress()
        {
            if (_totalOnData != 0 && _currentOnData <= _totalOnData)
            {
                _valueSetter(((int) Math.Floor((double) (_currentOnData * 100) / _totalOnData)), 2);
            }
            else
            {
                _valueSetter(0, 2);
            }
        }

        public int TotalOnData
        {
            get => _totalOnData;
            set
            {
                _totalOnData = value;
                CurrentOnData = 0;
            }
        }

        public int CreatedData
        {
            get => _createdData;
            set
            {
                _createdData = value;
                // The check uses the data counter, not this count, so a change is reported only
                // while the data counter is on a multiple of 50.
                if (_currentOnData % DataUpdateSize == 0)
                {
                    _valueSetter(_createdData, 3);
                }
            }
        }

        public int UpdatedData
        {
            get => _updatedData;
            set
            {
                _updatedData = value;
                if (_currentOnData % DataUpdateSize == 0)
                {
                    _valueSetter(_updatedData, 4);
                }
            }
        }

        public string EntityDescription
        {
            get => _entityDescription; 
            set
            {
                _entityDescription = value;
                _descriptionSetter(_entityDescription, 1);
            }
        }

        public string DataDescription
        {
            get => _dataDescription;
            set
            {
                _dataDescription = value;
                if (_currentOnData % DataUpdateSize == 0)
                {
                    _descriptionSetter(_dataDescription, 2);
                }
            }
        }

        /// <summary>
        /// Sends the description, both counts and the percentage without the 50-item check, for
        /// example after a final item that does not land on a multiple of 50.
        /// </summary>
        public void RefreshDataView()
        {
            _descriptionSetter(_dataDescription, 2);
            _valueSetter(_createdData, 3);
            _valueSetter(_updatedData, 4);
            CalculateProgress();
        }

        public ProgressTracker(SetProgressDescription descriptionSetter, SetProgressValue valueSetter, GetProgressValue createGetter, GetProgressValue updateGetter)
        {
            // Both delegates must be assigned before the property writes below, because those
            // writes call them.
            _descriptionSetter = descriptionSetter;
            _valueSetter = valueSetter;

            TotalOnData = 0;
            TotalOnEntity = 0;

            // The data counter is 0 at this point, so both starting counts are pushed. int.Parse
            // throws if a getter returns text that is not a number.
            CreatedData = int.Parse(createGetter());
            UpdatedData = int.Parse(updateGetter());

        }
    }
}
