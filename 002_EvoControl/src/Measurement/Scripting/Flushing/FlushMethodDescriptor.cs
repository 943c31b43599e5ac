namespace EvoControl.Measurement.Scripting.Flushing
{
    /// <summary>
    /// Describes one selectable flush method; ToString returns Name so a list shows the name
    /// directly.
    /// </summary>
    public class FlushMethodDescriptor
    {
        #region Properties

        public string Description { get; set; }

        public bool DetachedSampleRequired { get; set; }

        public FlushMethod MethodKey { get; set; }

        public string Name { get; set; }

        #endregion Properties

        #region Methods

        public override string ToString()
        {
            return Name;
        }

        #endregion Methods
    }
}
