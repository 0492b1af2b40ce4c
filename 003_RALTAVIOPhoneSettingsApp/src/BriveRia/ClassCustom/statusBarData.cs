/*
 * Holds one snapshot of system status values so that a bound view can display them and refresh
 * automatically. Each public property wraps a protected field. Its setter compares the incoming
 * value with the stored one and calls the inherited NotifyPropertyChanged only when they differ,
 * so assigning an unchanged value raises no event. No call order is required, and any property can
 * be set at any time after construction.
 */
using System;
using System.Windows.Media.Imaging;

namespace BriveRia.ClassCustom
{
    /// <summary>
    /// Gets its PropertyChanged event from ViewModelEntity. Because NotifyPropertyChanged is
    /// virtual there, a subclass can intercept every notification these setters raise.
    /// </summary>
    public class statusBarData : ViewModelEntity
    {
        /// <summary>
        /// The fields are protected, so a subclass can write them directly. Doing so skips the
        /// setter's comparison and notification, and a bound view then keeps showing the old value.
        /// </summary>
        protected string lines;
        protected string phones;
        /// <summary>
        /// The image fields are compared with != in their setters. For BitmapImage that is a
        /// reference comparison, so assigning a new instance loaded from the same picture still
        /// counts as a change and raises a notification.
        /// </summary>
        protected BitmapImage bocstatus;
        protected BitmapImage sqlstatus;
        protected BitmapImage tspstatus;
        protected BitmapImage axlstatus;
        protected BitmapImage pmstatus;
        protected BitmapImage systemstatus;
        /// <summary>
        /// This is the only numeric field. Like all the other fields it starts at its default, here
        /// 0.0, so setting Dcpu to 0 on a fresh instance raises nothing. Setting it to NaN raises
        /// every time, because NaN != NaN is true.
        /// </summary>
        protected double dcpu;
        protected string version;
        protected string sqlversion;
        protected string cucmversion;
        protected string cucmtspversion;
        protected string wintspversion;
        protected string cpu;
        protected string memory;
        /// <summary>
        /// This field backs the property spelled Liceses, and the notification is raised under that
        /// same spelling. Binding paths must therefore use Liceses, not the field's spelling.
        /// </summary>
        protected string licenses;
        protected string used;
        protected string bocservice;
        protected string watchdogservice;
        protected string exchangeservice;
        protected string tapiservice;
        protected string sqlservice;
        protected string sqlerrors;
        protected string cucmip;
        protected string cucmuser;
        protected string cucmadminuser;
        protected string pmenabled;
        protected string pmphones;
        protected string pmmessages;
        protected string socketip;
        protected string socketport;
        protected string socketusers;
        protected string companyname;
        protected string enddate;
        protected string cpucores;
        protected string memoryinstalled;
        protected string os;
        protected string pcpu;
        protected string pcalls;
        protected string pcallsinq;
        protected string pcallsab;
        protected string pcallsrna;
        protected string sqlsize;
        protected string mythreads;
        protected string missing;

        /// <summary>
        /// Leaves every string and image at null and dcpu at 0. A view bound right after
        /// construction therefore shows empty values until the setters run.
        /// </summary>
        public statusBarData()
        {
        }

        #region props

        /// <summary>
        /// String != compares text by value, not by reference. Assigning "5" over an existing "5"
        /// raises nothing, while assigning "" over null does raise, because null and the empty
        /// string differ.
        /// </summary>
        public string Missing { get => missing; set { if (missing != value) { missing = value; NotifyPropertyChanged("Missing"); } } }
        public string Mythreads { get => mythreads; set { if (mythreads != value) { mythreads = value; NotifyPropertyChanged("Mythreads"); } } }
        public string Sqlsize { get => sqlsize; set { if (sqlsize != value) { sqlsize = value; NotifyPropertyChanged("Sqlsize"); } } }
        public string Pcpu { get => pcpu; set { if (pcpu != value) { pcpu = value; NotifyPropertyChanged("Pcpu"); } } }
        public string Pcalls { get => pcalls; set { if (pcalls != value) { pcalls = value; NotifyPropertyChanged("Pcalls"); } } }
        public string Pcallsinq { get => pcallsinq; set { if (pcallsinq != value) { pcallsinq = value; NotifyPropertyChanged("Pcallsinq"); } } }
        public string Pcallsab { get => pcallsab; set { if (pcallsab != value) { pcallsab = value; NotifyPropertyChanged("Pcallsab"); } } }
        public string Pcallsrna { get => pcallsrna; set { if (pcallsrna != value) { pcallsrna = value; NotifyPropertyChanged("Pcallsrna"); } } }
        public string Cpucores { get => cpucores; set { if (cpucores != value) { cpucores = value; NotifyPropertyChanged("Cpucores"); } } }
        public string Memoryinstalled { get => memoryinstalled; set { if (memoryinstalled != value) { memoryinstalled = value; NotifyPropertyChanged("Memoryinstalled"); } } }
        public string Os { get => os; set { if (os != value) { os = value; NotifyPropertyChanged("Os"); } } }
        public string Enddate { get => enddate; set { if (enddate != value) { enddate = value; NotifyPropertyChanged("Enddate"); } } }
        public string Companyname { get => companyname; set { if (companyname != value) { companyname = value; NotifyPropertyChanged("Companyname"); } } }
        public string Socketusers { get => socketusers; set { if (socketusers != value) { socketusers = value; NotifyPropertyChanged("Socketusers"); } } }
        public string Socketport { get => socketport; set { if (socketport != value) { socketport = value; NotifyPropertyChanged("Socketport"); } } }
        /// <summary>
        /// The block-bodied getters from here on behave exactly like the expression-bodied ones
        /// above. Both forms just return the field.
        /// </summary>
        public string Socketip { get { return socketip; } set { if (socketip != value) { socketip = value; NotifyPropertyChanged("Socketip"); } } }
        public string Wintspversion { get { return wintspversion; } set { if (wintspversion != value) { wintspversion = value; NotifyPropertyChanged("Wintspversion"); } } }
        public string Cucmtspversion { get { return cucmtspversion; } set { if (cucmtspversion != value) { cucmtspversion = value; NotifyPropertyChanged("Cucmtspversion"); } } }
        public string Cucmversion { get { return cucmversion; } set { if (cucmversion != value) { cucmversion = value; NotifyPropertyChanged("Cucmversion"); } } }
        public string Sqlversion { get { return sqlversion; } set { if (sqlversion != value) { sqlversion = value; NotifyPropertyChanged("Sqlversion"); } } }
        public string Lines { get { return lines; } set { if (lines != value) { lines = value; NotifyPropertyChanged("Lines"); } } }
        public string Phones { get { return phones; } set { if (phones != value) { phones = value; NotifyPropertyChanged("Phones"); } } }
        /// <summary>
        /// The image setters follow the same compare-then-notify pattern. Their comparison is by
        /// reference, as noted on the fields.
        /// </summary>
        public BitmapImage Systemstatus { get { return systemstatus; } set { if (systemstatus != value) { systemstatus = value; NotifyPropertyChanged("Systemstatus"); } } }
        public BitmapImage Bocstatus { get { return bocstatus; } set { if (bocstatus != value) { bocstatus = value; NotifyPropertyChanged("Bocstatus"); } } }
        /// <summary>
        /// Exact floating-point comparison applies here. A reading that moves from 12.5 to
        /// 12.500000001 counts as a change and raises Dcpu.
        /// </summary>
        public double Dcpu { get { return dcpu; } set { if (dcpu != value) { dcpu = value; NotifyPropertyChanged("Dcpu"); } } }
        public string Version { get { return version; } set { if (version != value) { version = value; NotifyPropertyChanged("Version"); } } }
        public BitmapImage Sqlstatus { get { return sqlstatus; } set { if (sqlstatus != value) { sqlstatus = value; NotifyPropertyChanged("Sqlstatus"); } } }
        public BitmapImage Tspstatus { get { return tspstatus; } set { if (tspstatus != value) { tspstatus = value; NotifyPropertyChanged("Tspstatus"); } } }
        public BitmapImage Axlstatus { get { return axlstatus; } set { if (axlstatus != value) { axlstatus = value; NotifyPropertyChanged("Axlstatus"); } } }
        public BitmapImage Pmstatus { get { return pmstatus; } set { if (pmstatus != value) { pmstatus = value; NotifyPropertyChanged("Pmstatus"); } } }
        public string Cpu { get { return cpu; } set { if (cpu != value) { cpu = value; NotifyPropertyChanged("Cpu"); } } }
        public string Memory { get { return memory; } set { if (memory != value) { memory = value; NotifyPropertyChanged("Memory"); } } }
        /// <summary>
        /// The literal passed to NotifyPropertyChanged must equal the property's name for the view
        /// to refresh. Here both are Liceses, which keeps the binding working.
        /// </summary>
        public string Liceses { get { return licenses; } set { if (licenses != value) { licenses = value; NotifyPropertyChanged("Liceses"); } } }
        public string Used { get { return used; } set { if (used != value) { used = value; NotifyPropertyChanged("Used"); } } }
        public string Bocservice { get { return bocservice; } set { if (bocservice != value) { bocservice = value; NotifyPropertyChanged("Bocservice"); } } }
        public string Watchdogservice { get { return watchdogservice; } set { if (watchdogservice != value) { watchdogservice = value; NotifyPropertyChanged("Watchdogservice"); } } }
        public string Exchangeservice { get { return exchangeservice; } set { if (exchangeservice != value) { exchangeservice = value; NotifyPropertyChanged("Exchangeservice"); } } }
        public string Tapiservice { get { return tapiservice; } set { if (tapiservice != value) { tapiservice = value; NotifyPropertyChanged("Tapiservice"); } } }
        public string Sqlservice { get { return sqlservice; } set { if (sqlservice != value) { sqlservice = value; NotifyPropertyChanged("Sqlservice"); } } }
        public string Sqlerrors { get { return sqlerrors; } set { if (sqlerrors != value) { sqlerrors = value; NotifyPropertyChanged("Sqlerrors"); } } }
        public string Cucmip { get { return cucmip; } set { if (cucmip != value) { cucmip = value; NotifyPropertyChanged("Cucmip"); } } }
        public string Cucmuser { get { return cucmuser; } set { if (cucmuser != value) { cucmuser = value; NotifyPropertyChanged("Cucmuser"); } } }
        public string Pmenabled { get { return pmenabled; } set { if (pmenabled != value) { pmenabled = value; NotifyPropertyChanged("Pmenabled"); } } }
        public string Pmphones { get { return pmphones; } set { if (pmphones != value) { pmphones = value; NotifyPropertyChanged("Pmphones"); } } }
        /// <summary>
        /// Each literal name is matched to its property by hand. Renaming a property without
        /// changing its string makes the view miss that property's updates.
        /// </summary>
        public string Pmmessages { get { return pmmessages; } set { if (pmmessages != value) { pmmessages = value; NotifyPropertyChanged("Pmmessages"); } } }

        #endregion
    }
}
