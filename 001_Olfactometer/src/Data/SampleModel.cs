/*
 * Sample record whose setters raise change notifications. IsReference is derived from Cylinder,
 * and MergeFrom refreshes an existing instance from another instance with the same Id, raising one
 * notification per copied field even when a value is unchanged.
 */
using Newtonsoft.Json;

namespace Olfactometer.Data
{
	public class SampleModel: ModelBase
	{
		public override string WebAPISuffix => "/rst/allsamples/?control=True";

		private string _name;
		public string Name
		{
			get => _name;
			set
			{
				_name = value;
				OnPropertyChanged(nameof(Name));
			}
		}


		private string _containedIn;
		[JsonProperty("contained_in")]
		public string ContainedIn
		{
			get => _containedIn;
			set
			{
				_containedIn = value;
				OnPropertyChanged(nameof(ContainedIn));
			}
		}

		/// <summary>
		/// True whenever Cylinder is non-null, even if it is empty.
		/// </summary>
		public virtual bool IsReference => Cylinder != null;

		private string _project;

		public string Project
		{
			get => _project;
			set
			{
				_project = value;
				OnPropertyChanged(nameof(Project));
			}
		}

		private string _cylinder;

		public string Cylinder
		{
			get => _cylinder;
			set
			{
				_cylinder = value;
				OnPropertyChanged(nameof(Cylinder));
				// IsReference has no setter of its own, so it is notified here whenever Cylinder
				// changes.
				OnPropertyChanged(nameof(IsReference));

			}
		}

		private double _totalDilution;

		[JsonProperty("total_dilution")]
		public double TotalDilution
		{
			get => _totalDilution;
			set
			{
				_totalDilution = value;
				OnPropertyChanged(nameof(TotalDilution));
			}
		}

		private double? _concentration;
		[JsonProperty("concentration")]
		public double? Concentration
		{
			get => _concentration;
			set
			{
				_concentration = value;
				OnPropertyChanged(nameof(Concentration));
			}
		}

		public override string ToString()
		{
			// Name "A" with Cylinder "C1" gives "A (C1)"; with Cylinder null it gives "A (Odour)".
			return $"{Name} ({(IsReference ? Cylinder : "Odour")})";
		}


		public void MergeFrom(SampleModel sampleModel)
		{
			// Skips null or a different Id, so one sample's data is never copied onto another.
			if (sampleModel == null || (sampleModel.Id!=this.Id))
			{
				return;
			}

			Concentration = sampleModel.Concentration;
			TotalDilution = sampleModel.TotalDilution;
			Cylinder = sampleModel.Cylinder;
			Project = sampleModel.Project;
			ContainedIn = sampleModel.ContainedIn;
			Name = sampleModel.Name;

		}

	}
}
