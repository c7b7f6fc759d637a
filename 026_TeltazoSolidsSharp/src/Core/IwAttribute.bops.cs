namespace Teltazo.SolidsSharp.Core
{
	public partial class IwAttribute
	{
		/// <summary>
		/// The users of this attribute that are of type T; rUsers is emptied first.
		/// </summary>
		public void GetUsers<T>(IwTArray<T> rUsers) where T : IwAObject
		{
			rUsers.ReSet();
			if (m_pUsers != null)
			{
				for (int i = 0; i < m_pUsers.Size; i++)
				{
					if (m_pUsers[i] is T user)
						rUsers.Add(user);
				}
			}
		}
	}
}
