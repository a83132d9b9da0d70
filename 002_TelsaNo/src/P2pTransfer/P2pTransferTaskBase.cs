/*
 * Base for a peer transfer task that the task manager registers by ID and later hands an accepted
 * UDT socket. Start runs the subclass's DoWork on the thread pool under a fresh
 * CancellationTokenSource, then calls OnStopped and raises Stopped. Whether that source is
 * non-null is the running flag that IsStopped, Start and Cancel read and change under
 * _cancellationLock.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

using Udt;


namespace BRIVERIA.Galteno.P2pTransfer
{
    abstract class P2pTransferTaskBase : GaltenoLog
    {
        public event EventHandler Stopped;

        P2pTransTaskType _type;
        string _id;
        string _channelId;
        byte[] _blob;
        
        // Cancellation releated
        object _cancellationLock;
        CancellationTokenSource _cancellationSource;


        public abstract Task DoWork(Udt.Socket worker);
        protected abstract void OnStopped();
        public abstract void OnTaskManagerException(Exception exception);


        #region Properties
        //Interfaces
        protected System.Threading.CancellationToken CancellationToken
        {
            get
            {
                // Valid only while a run is active; outside it the source is null and reading the
                // token throws.
                return _cancellationSource.Token;
            }
        }
        public bool IsStopped
        {
            get
            {
                lock (_cancellationLock)
                {
                    if (_cancellationSource == null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        // Paramters
        public P2pTransTaskType Type {
            get
            {
                return _type;
            }
        }
        public string Id
        {
            get
            {
                return _id;
            }
        }
        public string ChannelId
        {
            get
            {
                return _channelId;
            }
        }
        public byte[] Blob
        {
            get
            {
                return _blob;
            }
        }
        #endregion


        public P2pTransferTaskBase(P2pTransTaskType type, string id, string channelId, byte[] blob)
        {
            this._type = type;
            this._id = id;
            this._channelId = channelId;
            this._blob = blob;
            this._cancellationLock = new object();
        }

        public bool Register()
        {
            // Registering also makes the manager set up the listening channel for ChannelId; false
            // means the ID is taken or the channel could not be set up.
            return P2pTransferTaskManager.Instance.AddTask(this);
        }

        public bool Unregister()
        {
            return P2pTransferTaskManager.Instance.RemoveTask(this);
        }

        public bool Start(Udt.Socket worker)
        {
            lock (_cancellationLock)
            {
                // A second Start while a run is active returns false and leaves the socket
                // untouched.
                if (_cancellationSource != null)
                {
                    return false;
                }
                _cancellationSource = new CancellationTokenSource();
            }
            
            Task.Run(async () =>
            {
                // Exceptions from DoWork are swallowed so OnStopped and Stopped follow even a
                // failed run; the source is cleared only after the handlers return, so IsStopped
                // is still false inside them.
                using (_cancellationSource)
                {
                    try
                    {
                        await DoWork(worker);
                    }
                    catch (Exception)
                    {
                    }
                    OnStopped();
                    Stopped?.Invoke(this, null);
                }
                lock (_cancellationLock)
                {
                    _cancellationSource = null;
                }
            });

            return true;
        }

        public bool AddStart(Udt.Socket worker)
        {
            // Runs DoWork without a cancellation source or the Stopped event, so IsStopped stays
            // true and Cancel has no effect on this path.
            DoWork(worker);
            return true;
        }

        protected virtual void NotifyStopped()
        {
            Stopped?.Invoke(this, null);
        }

        public void Cancel()
        {
            lock (_cancellationLock)
            {
                // Cancel before Start or after a run has ended does nothing; repeated calls cancel
                // only once.
                if (_cancellationSource == null)
                {
                    return;
                }
                if (_cancellationSource.IsCancellationRequested == false)
                {
                    _cancellationSource.Cancel();
                }
            }
        }



    }
}
