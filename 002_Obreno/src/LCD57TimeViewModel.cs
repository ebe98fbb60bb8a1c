/*
 * Holds six string slots, I0 through I5, for data binding; all start as null. Each setter stores
 * the value and raises PropertyChanged with its own name, even when the value is unchanged.
 */
using System.ComponentModel;

namespace Obreno
{
	public class LCD57TimeViewModel : INotifyPropertyChanged
	{
		string m_I0 = null;
		string m_I1 = null;
		string m_I2 = null;
		string m_I3 = null;
		string m_I4 = null;
		string m_I5 = null;

		public string I0
		{
			get { return m_I0; }
			set { m_I0 = value; OnPropertyChanged("I0"); }
		}
		public string I1
		{
			get { return m_I1; }
			set { m_I1 = value; OnPropertyChanged("I1"); }
		}
		public string I2
		{
			get { return m_I2; }
			set { m_I2 = value; OnPropertyChanged("I2"); }
		}
		public string I3
		{
			get { return m_I3; }
			set { m_I3 = value; OnPropertyChanged("I3"); }
		}
		public string I4
		{
			get { return m_I4; }
			set { m_I4 = value; OnPropertyChanged("I4"); }
		}
		public string I5
		{
			get { return m_I5; }
			set { m_I5 = value; OnPropertyChanged("I5"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string i_PropertyName)
		{
			// The handler is read into a local first, so a subscriber removed between the null
			// check and the call cannot cause a null reference.
			PropertyChangedEventHandler eh = PropertyChanged;
			if (eh != null)
			{
				eh(this, new PropertyChangedEventArgs(i_PropertyName));
			}
		}
	}
}
