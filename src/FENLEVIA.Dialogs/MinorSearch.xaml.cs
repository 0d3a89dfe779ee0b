#region Using Directives

using System;
using System.Data;
using System.Windows.Controls;

#endregion

namespace FENLEVIA.Dialogs
{
    //================================================================================
    //
    // MinorSearch
    //
    // This user control implements one condition for a search filter for the column
    // selected in the major control.
    //
    //================================================================================

    public partial class MinorSearch : UserControl
    {
        #region Fields (0) 

        private DataColumn _cache;
        private bool _doNotPlace;
        private bool _putInQuotes;

        #endregion Fields 

        //================================================================================
        #region Properties (4) 

        /// <summary>
        /// True/False flag to determine wether value is surrounded by quotes
        /// </summary>
        public bool PutInQuotes
        {
            get { return _putInQuotes; }
        }

        /// <summary>
        /// True/False flag to determine the availability of control. This
        /// is used if the underlying ADO.NET column type is a byte[] (e.g.
        /// image format) or an object, which cannot be searched
        /// </summary>
        public bool DoNotPlace
        {
            // True leaves the operand list empty. Only Byte, Byte[], Object and unmatched types
            // set it.
            get { return _doNotPlace; }
        }

        /// <summary>
        /// Underlying ADO.NET cache. This is used by the major/minor search filter
        /// dialog pairing to manage the search fields
        /// </summary>
        public DataColumn Cache
        {
            get { return this._cache; }
            // Chooses the operators and quoting from the exact column type. Types are compared
            // with ==, so only the listed types match, and each branch returns after its handler.
            // A null value throws at ColumnName. Handlers append to _operand without clearing it,
            // so each further assignment adds the operators again.
            set
            {
                _cache = value;
                _columnName.Text = _cache.ColumnName;

                if (_cache.DataType == typeof(String))
                {
                    StringHandler();
                    return;
                }

                if (_cache.DataType == typeof(Byte))
                {
                    ByteHandler();
                    return;
                }

                if (_cache.DataType == typeof(DateTime))
                {
                    DateHandler();
                    return;
                }

                // Int16, Int32 and Int64 share one operator set. Other integer widths fall through
                // to ObjectHandler.
                if (_cache.DataType == typeof(Int32))
                {
                    IntHandler();
                    return;
                }

                if (_cache.DataType == typeof(Int64))
                {
                    IntHandler();
                    return;
                }

                if (_cache.DataType == typeof(Int16))
                {
                    IntHandler();
                    return;
                }

                if (_cache.DataType == typeof(Boolean))
                {
                    BoolHandler();
                    return;
                }

                // Byte arrays, like single bytes, take the unsearchable path.
                if (_cache.DataType == typeof(Byte[]))
                {
                    ByteHandler();
                    return;
                }

                if (_cache.DataType == typeof(Decimal))
                {
                    DecimalHandler();
                    return;
                }

                if (_cache.DataType == typeof(Double))
                {
                    DecimalHandler();
                    return;
                }

                if (_cache.DataType == typeof(Single))
                {
                    DecimalHandler();
                    return;
                }

                if (_cache.DataType == typeof(Object))
                {
                    ObjectHandler();
                    return;
                }

                if (_cache.DataType == typeof(Guid))
                {
                    GuidHandler();
                    return;
                }

                // Any type not matched above, such as Char, UInt32 or TimeSpan, ends here and is
                // marked unsearchable.
                ObjectHandler();
            }
        }

        #endregion Properties 

        //==========================================================
        // Constructor
        //==========================================================
        #region Constructors (1) 

        /// <summary>
        /// Default constructor. This starts up the control
        /// </summary>
        public MinorSearch()
        {
            this.InitializeComponent();
        }

        #endregion Constructors 

        //==========================================================
        // StringHandler
        //
        // This is used for string based columns
        //==========================================================
        #region Methods (8) 

        // Private Methods (8) 

        /// <summary>
        /// Used if the DataColumn type is String
        /// </summary>
        private void StringHandler()
        {
            // Strings get equality and LIKE but no ordering operators. String, DateTime and Guid
            // columns are the only ones with PutInQuotes set.
            _doNotPlace = false;
            _putInQuotes = true;
            _operand.Items.Add("=");
            _operand.Items.Add("!=");
            _operand.Items.Add("LIKE");
        }

        /// <summary>
        /// This handles the Byte type, which is not currently
        /// supported
        /// </summary>
        private void ByteHandler()
        {
            // No operators are added, so _operand stays empty whenever DoNotPlace is true.
            _doNotPlace = true;
        }

        /// <summary>
        /// Used if the DataColumn type is DateTime
        /// </summary>
        private void DateHandler()
        {
            _doNotPlace = false;
            _putInQuotes = true;
            _operand.Items.Add("=");
            _operand.Items.Add("!=");
            _operand.Items.Add("<");
            _operand.Items.Add("<=");
            _operand.Items.Add(">");
            _operand.Items.Add(">=");
        }

        /// <summary>
        /// Used if the DataColumn type is Int32 or Int64 or Int16
        /// </summary>
        private void IntHandler()
        {
            _doNotPlace = false;
            _putInQuotes = false;
            _operand.Items.Add("=");
            _operand.Items.Add("!=");
            _operand.Items.Add("<");
            _operand.Items.Add("<=");
            _operand.Items.Add(">");
            _operand.Items.Add(">=");
        }

        /// <summary>
        /// Used if the DataColumn type is Boolean
        /// </summary>
        private void BoolHandler()
        {
            // PutInQuotes is never set here, so on a first assignment it stays false from the
            // field default and Boolean values go unquoted.
            _doNotPlace = false;
            _operand.Items.Add("=");
            _operand.Items.Add("!=");
        }

        /// <summary>
        /// Used if the underlying ADO.NET type is decimal, double 
        /// or float
        /// </summary>
        private void DecimalHandler()
        {
            // As with Boolean, PutInQuotes is left unset, so numbers stay unquoted on a first
            // assignment.
            _doNotPlace = false;
            _operand.Items.Add("=");
            _operand.Items.Add("!=");
            _operand.Items.Add("<");
            _operand.Items.Add("<=");
            _operand.Items.Add(">");
            _operand.Items.Add(">=");
        }

        /// <summary>
        /// This handles the Object type and any unknown type, which
        /// are not currently supported
        /// </summary>
        private void ObjectHandler()
        {
            _doNotPlace = true;
        }

        /// <summary>
        /// Used if the DataColumn type is Guid
        /// </summary>
        private void GuidHandler()
        {
            // Guids are quoted like strings but get only equality operators.
            _doNotPlace = false;
            _putInQuotes = true;

            _operand.Items.Add("=");
            _operand.Items.Add("!=");
        }

        #endregion Methods 
    }
}
