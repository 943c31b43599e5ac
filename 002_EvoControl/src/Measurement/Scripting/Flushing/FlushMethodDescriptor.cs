namespace EvoControl.Measurement.Scripting.Flushing
{
    /// <summary>
    /// Describes one of the flushing methods in a user friendly manner
    /// Describes one selectable flush method; ToString returns Name so a list shows the name
    /// directly.
    /// </summary>
    public class FlushMethodDescriptor
    {
        #region Properties

        /// <summary>
        /// A detailed description of what occurs during the flushing cycle.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Wether or not the flush method requires a user to place the sample bottles inside the aroma chamber
        /// </summary>
        public bool DetachedSampleRequired { get; set; }

        /// <summary>
        /// The method handle along with internal reference
        /// </summary>
        public FlushMethod MethodKey { get; set; }

        /// <summary>
        /// The user friendly name of the flush method
        /// </summary>
        public string Name { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Override of to string method to simplify combobox editor behavior and tracing.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #endregion Methods
    }
}
