/*
 * Shared date helpers for incrementally syncing repositories: a null stored date, or one at or
 * before 1 January 1999, counts as a first run, and dates used in queries are raised to that
 * floor.
 */
using System;

namespace Fennotor.Sync.MWW.Data.Repositories
{
    public class BaseRepository
    {


        #region "Properties"
        /// <summary>
        /// Floor date; e.g. null becomes MinValue, so IsNotInitialStart is false and the normalized
        /// date is 1999-01-01.
        /// </summary>
        private DateTime _limitDT = new DateTime(1999, 01, 01);

        protected bool _excludeNotValidData = false;
        /// <summary>
        /// If true, then will skip records without e-mail
        /// </summary>
        public bool ExcludeNotValidRecords
        {
            get => _excludeNotValidData;
            set
            {
                _excludeNotValidData = value;
            }
        }
        #endregion


        #region "Common functions"
        public bool IsNotInitialStart(DateTime? lastModify)
        {
            return (lastModify ?? DateTime.MinValue) > _limitDT;
        }

        public DateTime GetNormalizedLastModifyDate(DateTime? lastModify)
        {
            var dt = lastModify ?? DateTime.MinValue;
            return dt < _limitDT ? _limitDT : dt;
        }
        #endregion
    }
}
