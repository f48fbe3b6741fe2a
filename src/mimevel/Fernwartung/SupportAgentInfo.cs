using System.ComponentModel;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// A support agent from the agent directory, as listed in the main window
	/// </summary>
	public class SupportAgentInfo : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public string ID { get; set; }
		public string Name { get; set; }
		public string Abteilung { get; set; }
		public string Fachgebiet { get; set; }
		public string Telefon { get; set; }
		public string EMail { get; set; }
		public string AlteFernwartungPort { get; set; }

		private string availableStatus;
		/// <summary>
		/// updated every few seconds from the directory; the list's Status column follows it
		/// </summary>
		public string AvailableStatus {
			get { return availableStatus; }
			set {
				availableStatus = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableStatus)));
			}
		}
	}
}
