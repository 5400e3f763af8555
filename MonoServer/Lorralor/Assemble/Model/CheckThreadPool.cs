/*
 * Watches the .NET thread pool for running short of free worker or I/O threads, and keeps a state
 * code and a text summary in static fields that all callers share. Each call to
 * CheckIfStateChanged compares the threads available now against MinFreeThreads. It moves the
 * state between okay, too small and critical, and raises the pool maximum by the shortfall when
 * either pool is below the limit. It returns true only when the state or a recorded low mark
 * changed, so callers can log ThreadPoolInfo just then.
 */
using System.Threading;

namespace Lorralor.Assemble.Model
{
    public static class CheckThreadPool 
    {
        /// <summary>
        /// Starts at 0 and is only ever set to 1, 2 or 3 by CheckIfStateChanged, so a check that
        /// finds the same state as before returns false.
        /// </summary>
        private static int _threadPoolState = 0; // 0 undefined 1 okay 2 ToSmall 3 Critical
        private static string _info = string.Empty;
        public static int MinFreeThreads = 10;// minimale Anzahl von Threads, die noch frei sein sollen (worker und IOCP)
        /// <summary>
        /// Lowest free worker count seen while okay; int.MaxValue means none has been recorded yet,
        /// so the first check that finds the state already okay records and reports a low mark. A
        /// shortage resets it to MinFreeThreads.
        /// </summary>
        private static int _minWorkerThreads = int.MaxValue;
        private static int _minIOThreads = int.MaxValue;

        /// <summary>
        /// Informationstring mit wesentlichen Infos
        /// </summary>
        public static string ThreadPoolInfo 
        {
            get { return _info; }
        }

        /// <summary>
        /// Beschreibt den Status, hinsichtlich
        /// 0 = nicht initialisiert
        /// 1 = okay
        /// 2 = ToSmall => ThreadCount wurde erhöht
        /// 3 = Critical => es sind keine freien Threads vorhanden => ThreadCount wurde erhöht
        /// </summary>
        public static int ThreadPoolState
        {
            get { return _threadPoolState; }
        }

        // steigt ein, wenn der Threadpool voll ist oder die Anzahl freier Threads kleiner als MinThreadCount
        /// <summary>
        /// Prüft auf Engpässe am ThreadPool
        /// </summary>
        /// <param name="freeWork">Anzahl freier Worker Threads / Logik</param>
        /// <returns>true, wenn sich ein neuer Status des ThreadPool ergeben hat</returns>
        public static bool CheckIfStateChanged(out int freeWork)
        {
            //Workerlogik
            int freeIO;
            ThreadPool.GetAvailableThreads(out freeWork, out freeIO);

            bool ret = false;
            // Either pool under the limit counts as a shortage; fewer than one free thread in
            // either pool makes it critical.
            if ((freeWork < MinFreeThreads) || (freeIO < MinFreeThreads))
            {
                int maxWork;
                int maxIO;
                ThreadPool.GetMaxThreads(out maxWork, out maxIO);
                if ((freeWork < 1) || (freeIO < 1))
                {
                    if(_threadPoolState != 3)
                    {
                        _threadPoolState = 3;
                        ret = true;
                        _info = "CRITICAL! No Threads available, freeWork: " + freeWork.ToString() + "/" + maxWork.ToString() +
                           ", freeIO: " + freeIO.ToString() + "/" + maxIO.ToString();
                    }
                }
                else
                {
                    if (_threadPoolState != 2)
                    {
                        ret = true;
                        _info = "ToSmall! Not enough Threads free, freeWork: " + freeWork.ToString() + "/" + maxWork.ToString() +
                           ", freeIO: " + freeIO.ToString() + "/" + maxIO.ToString();
                        _threadPoolState = 2;
                    }
                }

                //Threadanzahl erhöhen
                if(freeWork < MinFreeThreads)
                {
                    // The maximum grows by the shortfall: with MinFreeThreads at 10, 4 free and a
                    // maximum of 100, the new maximum is 106.
                    maxWork = maxWork + MinFreeThreads - freeWork;
                    _minWorkerThreads = MinFreeThreads;
                }
                if (freeIO < MinFreeThreads)
                {
                    maxIO = maxIO + MinFreeThreads - freeIO;
                    _minIOThreads = MinFreeThreads;
                }
                _info = _info + ", ChangeMaxThreads to  >>>W: " + maxWork.ToString() + ", IO: " + maxIO.ToString() + "<<< RECOMMENDED!";
                // Runs on every call that finds a shortage, not only on a state change, so the
                // maximum keeps rising while the shortage lasts.
                ThreadPool.SetMaxThreads(maxWork, maxIO);
            }
            else
            {
                // The first okay result after startup or after a shortage is reported as a change.
                if (_threadPoolState != 1)
                {
                    int maxW;
                    int maxIO;
                    ThreadPool.GetMaxThreads(out maxW, out maxIO);
                    ret = true;
                    _info = "State okay! freeWork: " + freeWork.ToString() + "/" + maxW.ToString() +
                            ", freeIO: " + freeIO.ToString() + "/" + maxIO.ToString();
                    _threadPoolState = 1;
                }
                else if(freeWork < _minWorkerThreads)
                {
                    int maxWork;
                    int maxIO;
                    ThreadPool.GetMaxThreads(out maxWork, out maxIO);
                    ret = true;
                    _info = "State not okay! freeThreads=" + freeWork.ToString() + "/" + maxWork.ToString();
                    // Records the new low so this level is not reported again; only a smaller free
                    // count triggers the next report.
                    _minWorkerThreads = freeWork;
                }
                else if (freeIO < _minIOThreads)
                {
                    int maxWork;
                    int maxIO;
                    ThreadPool.GetMaxThreads(out maxWork, out maxIO);
                    ret = true;
                    _info = "State not okay! freeIOThreads=" + freeIO.ToString() + "/" + maxIO.ToString();
                    _minIOThreads = freeIO;
                }
            }
            return ret;
        }

    }
}
