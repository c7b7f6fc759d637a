using System;


namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Base class for a parameter holding a single non-null value.
    /// </summary>
    [Serializable]
    public abstract class Parameter 
    {
        private object m_value;

        /// <summary>
        /// Gets or sets the value of the parameter. It cannot be null and is left unchanged if the value 
        /// didn't change.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Thrown if you try to assign a null value.</exception>
        public object Value
        {
            get { return m_value; }
            set
            {
                // value can't be null  
                if (value == null)
                    throw new ArgumentNullException("Value");
                // nothing to do if the value didn't change  
                if (m_value != null && m_value.Equals(value))
                    return;
                // When the new value Equals the current one, the old object stays, so reference
                // identity is kept even though the value is equal.
                m_value = value;
              
            }            
        }

        /// <summary>
        /// Write to the database the value of this parameter.
        /// </summary>
        /// <param name="db"></param> 
        public virtual void WriteParameterToDB(IwDatabaseIO db)
        {
           
            // Every derived parameter must override this; the base version only fails the assert.
            IwAssert.Fails(); // must be implemented
        }
    }
}
