namespace DorveNia {
    // Command-line options.
    class Options {
        public bool Undo;
        public bool Auto;
        /// <summary>
        /// Each Test* path, when set, replaces a real system location, so tests never touch the
        /// real ones.
        /// </summary>
        public string TestHosts, TestLocalAppData, TestDesktop, TestStartMenu, TestRoots;
        public string TestPick, TestLog, TestSnap;
        public string TestServerUrl, TestServerPubKey, TestHomeLan;
        public bool TestServerAllowLan;
        public string TestCopyTo; // folder answer: set up a full separate copy there
        public bool TestUseFolder; // folder answer: update that folder in place
        public bool TestIdle; // no folder: show the start screen, nothing done
        public bool TestFind; // run the folder find even when --test-pick supplies the answer

        /// <summary>
        /// -1 means no test answer; the usual suggestion is used.
        /// </summary>
        public int TestChoose = -1; // number of the game chosen by the dialog

        /// <summary>
        /// TestPick, TestLog and the other answer or output options do not count here.
        /// </summary>
        public bool AnyTest {
            get { return TestHosts != null || TestLocalAppData != null || TestDesktop != null || TestRoots != null || TestStartMenu != null
                    || TestServerUrl != null || TestServerPubKey != null || TestServerAllowLan; }
        }
    }
}
