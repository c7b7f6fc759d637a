/*
 * Vertex normal plus an integer value, shared by reference counting. AddUser and RemoveUser adjust
 * the count, and the drop that reaches exactly zero calls Dispose.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    [System.Serializable()]
    public class IwPolyVertNormal : System.IDisposable
    {
        public int m_lNumUsers;
        public int m_lLongValue;
        public IwVector3d m_vNormal;

        public IwPolyVertNormal()
        {
            this.m_lNumUsers = 0;
        }

        /// <summary>
        /// The copy gets no users; its count is not copied from the source.
        /// </summary>
        public IwPolyVertNormal(IwPolyVertNormal crPVNormal)
        {
            this.m_lNumUsers = 0;
            this.m_lLongValue = crPVNormal.m_lLongValue;
            this.m_vNormal = crPVNormal.m_vNormal;
        }

        public int GetLongValue()
        {
            return this.m_lLongValue;
        }

        public void SetLongValue(int lLongValue)
        {
            this.m_lLongValue = lLongValue;
        }

        public void AddUser()
        {
            this.m_lNumUsers++;
        }

        public void RemoveUser()
        {
            this.m_lNumUsers--;
            this.DeleteIfNoUsers();
        }

        /// <summary>
        /// A fresh object already has zero users, so calling this before AddUser disposes it.
        /// </summary>
        public void DeleteIfNoUsers()
        {
            if (this.m_lNumUsers == 0)
            {
                this.Dispose();
            }
        }


        private bool disposed = false;

        /// <summary>
        /// Disposing only sets the flag, so repeated calls have no further effect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

    }

}
