/*
 * Declares delegate types and fields that let callbacks reach the window's reload and
 * student-display methods through its Dispatcher.
 */
using System;

namespace CyleLio
{
    public partial class MainWindow
    {
        public delegate void DelegateForReloadAll( object objParam );
        public DelegateForReloadAll pfnDelegateForReloadAll;

        public delegate void DelegateForLastEnteredStudent( Classes.Student stn );
        public DelegateForLastEnteredStudent pfnDelegateForLastEnteredStudent;

        public delegate void DelegateForOpenLoginWindow( Object[] val );
    }
}
