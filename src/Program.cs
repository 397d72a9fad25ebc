namespace proxy
{
    using System;
    using System.Threading;

    internal class Program
    {
        static M1STB receiver_object;

        private static void get_data_and_relaunch(object state_info)
        {
            try
            {
                receiver_object.get_data();
            }
            catch (System.IO.IOException)
            {
                // A client that drops abruptly makes its read throw; only that client is lost.
            }
            finally
            {
                GC.Collect();
                // Requeues itself even after a client's I/O error, keeping a fixed number of accept
                // loops alive.
                ThreadPool.QueueUserWorkItem(get_data_and_relaunch);
            }
        }

        private static int main_worker()
        {
            var number_of_workers = 8;
            // Caps the pool so at most eight clients are served at once, one per queued worker.
            ThreadPool.SetMaxThreads(number_of_workers, number_of_workers);
            receiver_object = new M1STB();

            for (var i = 0; i < number_of_workers; i++)
            {
                ThreadPool.QueueUserWorkItem(get_data_and_relaunch);
            }

            Thread.Sleep(-1);
            return 0;
        }

        private static int Main(string[] args)
        {
            try
            {
                return main_worker();
            }

            catch (BluetoothInitializationException)
            {
                // Waits before exiting with 1 when Bluetooth is unavailable.
                Thread.Sleep(15000);
            }

            catch
            {
            }

            return 1;
        }
    }
}
