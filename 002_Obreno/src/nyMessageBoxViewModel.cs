/*
 * Holds the title, message text, button-set string and mode string for a message-box dialog. Each
 * setter raises PropertyChanged so a bound view refreshes, and OnPropertyChanged is virtual so
 * derived view models can raise or extend notifications.
 */
using System.ComponentModel;

namespace Obreno
{
    public class nyMessageBoxViewModel : INotifyPropertyChanged
    {
        public nyMessageBoxViewModel()
        {
        }

        /// <summary>
        /// Backs MessageText, and ButtonSet's own field is declared further down.
        /// </summary>
        private string m_messageText;
        public string ButtonSet
        {
            get { return m_buttonSet; }
            set
            {
                m_buttonSet = value;
                OnPropertyChanged("ButtonSet");
            }
        }

        private string m_mode;
        public string Mode
        {
            get { return m_mode; }
            set
            {
                m_mode = value;
                OnPropertyChanged("Mode");
            }
        }

        public string MessageText
        {
            get { return m_messageText; }
            set
            {
                m_messageText = value;
                OnPropertyChanged("MessageText");
            }
        }

        private string m_titleText;
        public string TitleText
        {
            get { return m_titleText; }
            set
            {
                m_titleText = value;
                OnPropertyChanged("TitleText");
            }
        }

        #region INotifyPropertyChangedメンバ
        private string m_buttonSet;
        public event PropertyChangedEventHandler PropertyChanged;

        // NotifyIFも継承してプロパティ変更を通知できるようにする
        protected virtual void OnPropertyChanged(string i_PropertyName)
        {
            // The event starts null until a view subscribes, so raising it without this check
            // would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(i_PropertyName));
            }
        }

        #endregion
    }
}
