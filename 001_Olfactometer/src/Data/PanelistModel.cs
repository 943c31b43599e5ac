/*
 * Panelist record whose setters raise OnPropertyChanged so that bound views refresh on each
 * assignment. MergeFrom copies server-side fields onto an existing instance with the same Id,
 * leaving the local Seat value untouched.
 */
using Newtonsoft.Json;

namespace Olfactometer.Data
{

	public class PanelistModel: ModelBase
	{

		/// <summary>
		/// Kept out of serialized JSON so that the route suffix is not sent as a panelist field.
		/// </summary>
		[JsonIgnore]
		public override string WebAPISuffix => "/rst/panelists/";

		private string _firstName;
		[JsonProperty("first_name")]
		public string FirstName
		{
			get => _firstName;
			set
			{
				_firstName = value;
				OnPropertyChanged(nameof(FirstName));
			}
		}

		private string _lastName;
		[JsonProperty("last_name")]
		public string LastName
		{
			get => _lastName;
			set
			{
				_lastName = value;
				OnPropertyChanged(nameof(LastName));
			}
		}

		private bool _qualified;
		public bool Qualified
		{
			get => _qualified;
			set
			{
				_qualified = value;
				OnPropertyChanged(nameof(Qualified));
			}
		}

		private string _gender;
		public string Gender
		{
			get => _gender;
			set
			{
				_gender = value;
				OnPropertyChanged(nameof(Gender));
			}
		}

		private string _shortHand;

		[JsonProperty("shorthand")]
		public string ShortHand
		{
			get => _shortHand;
			set
			{
				_shortHand = value;
				OnPropertyChanged(nameof(ShortHand));
			}
		}

		public override string ToString()
		{
			return $"{FirstName} {LastName}";
		}


		//local session values for convenience
		public int? Seat { get; set; }


		/// <summary>
		/// Seat is not copied, so a seat assigned during the session survives a refresh from the
		/// server.
		/// </summary>
		public void MergeFrom(PanelistModel panelistModel)
		{
			// A null argument or one with a different Id is ignored, so a merge never mixes two
			// panelists.
			if (panelistModel == null || panelistModel.Id != this.Id)
			{
				return;
			}

			FirstName = panelistModel.FirstName;
			LastName = panelistModel.LastName;
			Qualified = panelistModel.Qualified;
			Gender = panelistModel.Gender;
			ShortHand = panelistModel.ShortHand;
		}
	}

}
