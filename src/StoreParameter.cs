/*
 * A single recorded parameter made of a category, an id, a time stamp and a boxed value that
 * Update can replace.
 */
using System.Globalization;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreParameter : IStoreParameter
    {
        public StoreParameter(ParamCategoryEnum category, RecordParams name, TimeStamp time, object param)
        {
            this.Param = param;
            this.Time = time;
            this.Name = name;
            this.Category = category;
        }

        public ParamCategoryEnum Category { get; private set; }

        public RecordParams Name { get; private set; }

        /// <summary>
        /// Builds the numeric key from Name's integer value, prefixed with the category number and
        /// a dot unless the category is BuiltIn. Example: category 3 and name 17 give "3.17", while
        /// a BuiltIn name 17 gives "17".
        /// </summary>
        public string FullName
        {
            get
            {
                string result = ((int)this.Name).ToString(CultureInfo.InvariantCulture);

                if (this.Category != ParamCategoryEnum.BuiltIn)
                {
                    result = $"{(int) this.Category}.{result}";
                }

                return result;
            }
        }

        public TimeStamp Time { get; private set; }

        public object Param { get; private set; }

        public void Update(object newValue)
        {
            // Only the value changes; Time keeps the original stamp.
            this.Param = newValue;
        }

        public override string ToString()
        {
            // Uses enum names rather than the numbers used by FullName.
            string fullName = $"{this.Name}";

            if (this.Category != ParamCategoryEnum.BuiltIn)
            {
                fullName = $"{this.Category}.{fullName}";
            }

            return $"Name:{fullName} - Time:{this.Time} - Param:{this.Param}";
        }
    }
}
