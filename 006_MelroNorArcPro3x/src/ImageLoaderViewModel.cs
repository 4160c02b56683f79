/*
 * Backs an image-filter panel: each bindable property stores its value and copies it into a
 * matching public static field, so the filter state is shared across all instances of this view
 * model. The apply command calls ImageStream.InvokeUpdateLayers, which runs after the user has set
 * these statics. The off-nadir pair keeps the minimum no greater than the maximum by adjusting the
 * other slider. Setting a start date later than the end date shows a warning and moves the end
 * date forward.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace MelroNor;

public class ImageLoaderViewModel : PropertyChangedBase
{
	/// <summary>
	/// Each read builds a new RelayCommand whose can-execute predicate is always true.
	/// </summary>
	public ICommand ApplyButtonCommand
	{
		get
		{
			return new RelayCommand(() => ApplyButton(), () => true, true, true);
		}
	}

	public static bool imagesSelected;

	public static bool cloudSelected;

	public static bool onaSelected;

	public static bool sunElSelected;

	public static bool dateSelected;

	public static bool timeOfDaySelected;

	public static int ccValue;

	public static int minONA;

	public static int maxONA;

	public static int minSunEl;

	public static DateTime startDateFilter;

	public static DateTime endDateFilter;

	public static DateTime startOfDayFilter;

	public static DateTime endOfDayFilter;

	private int _offNdrSlider;

	private int _offNdrSliderMax; 

	private static string _sunElMin;

	public int OffNdrSlider
	{
		get
		{
			return _offNdrSlider;
		}
		set
		{
			// Raising the minimum above the maximum pushes the maximum up first. For example, with
			// min 10 and max 20, setting 25 makes max 25 and then min 25.
			if (value > _offNdrSliderMax)
			{
				OffNdrSliderMax = value;
				maxONA = value;
			}
			_offNdrSlider = value;
			minONA = value;
			NotifyPropertyChanged("OffNdrSlider");
		}
	}

	public int OffNdrSliderMax
	{
		get
		{
			return _offNdrSliderMax;
		}
		set
		{
			// Lowering the maximum below the minimum pulls the minimum down. Max 5 against min 10
			// sets min to 5, then max to 5. The nested setter still sees the old maximum, so it
			// does not recurse.
			if (value < _offNdrSlider)
			{
				OffNdrSlider = value;
				minONA = value;
			}
			_offNdrSliderMax = value;
			maxONA = value;
			NotifyPropertyChanged("OffNdrSliderMax");
		}
	}

	public static string SunElMin
	{
		get
		{
			return _sunElMin;
		}
		set
		{
			// The text is stored before parsing. Non-numeric input makes int.Parse throw, leaving
			// the new text with the previous minSunEl.
			_sunElMin = value;
			minSunEl = int.Parse(value);
		}
	}

	private DateTime _startDate;

	public DateTime StartDate
	{
		get
		{
			return _startDate;
		}
		set
		{
			_startDate = value;
			startDateFilter = value;
			NotifyPropertyChanged("StartDate");
			// Validation runs after the new value and its static copy are already stored.
			ValidateDateRange();
		}
	}

	private DateTime _endDate;

	public DateTime EndDate
	{
		get
		{
			return _endDate;
		}
		set
		{
			_endDate = value;
			endDateFilter = value;
			NotifyPropertyChanged("EndDate");
			ValidateDateRange();
		}
	}

	private void ValidateDateRange()
	{
		if (_startDate > _endDate)
		{
			RaiseDateRangeErrors();
		}
	}

	private void RaiseDateRangeErrors()
	{
		ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Start Date of " + StartDate.ToString() + " cannot be larger than End Date of " + EndDate.ToString(), "Date error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
		DateTime now = DateTime.Now;
		// The end date moves to the later of the start date and now. Setting it re-runs
		// validation, which then passes because end is at or after start.
		EndDate = _startDate > now ? _startDate : now;
	}

	private static string _cCMax;

	public static string CCMax
	{
		get
		{
			return _cCMax;
		}
		set
		{
			// The same ordering applies as for SunElMin: the text is kept even when parsing fails.
			_cCMax = value;
			ccValue = int.Parse(value);
		}
	}

	public ImageLoaderViewModel()
	{
		// The backing fields are assigned directly, so the constructor skips date validation and
		// its dialog. The static copies are set explicitly at the end.
		_startDate = DateTime.Now;
		_endDate = DateTime.Now;
		VehicleNames = new ObservableCollection<string>
		{
			"GE01", "WV01", "WV02", "WV03_VNIR", "LG01", "LG02", "LG03", "LG04", "LG05", "LG06",
			"WV04"
		};
		_startOfDay = DateTime.Today;
		// The time-of-day window defaults to all of today, 00:00:00 through 23:59:59.
		_endOfDay = DateTime.Today.AddHours(23.0).AddMinutes(59.0).AddSeconds(59.0);
		startDateFilter = _startDate;
		endDateFilter = _endDate;
		startOfDayFilter = _startOfDay;
		endOfDayFilter = _endOfDay;
	}

	private void ApplyButton()
	{
		// Layers are refreshed using whatever values the static filter fields hold at that moment.
		ImageStream.InvokeUpdateLayers();
	}

	public ObservableCollection<string> VehicleNames { get; }

	private bool _isSelectedImages;

	public bool IsSelectedImages
	{
		get
		{
			return _isSelectedImages;
		}
		set
		{
			_isSelectedImages = value;
			imagesSelected = value;
			NotifyPropertyChanged("IsSelectedImages");
		}
	}

	private bool _isSelectedCloud;

	public bool IsSelectedCloud
	{
		get
		{
			return _isSelectedCloud;
		}
		set
		{
			_isSelectedCloud = value;
			cloudSelected = value;
			NotifyPropertyChanged("IsSelectedCloud");
		}
	}

	private bool _isSelectedONA;

	public bool IsSelectedONA
	{
		get
		{
			return _isSelectedONA;
		}
		set
		{
			_isSelectedONA = value;
			onaSelected = value;
			NotifyPropertyChanged("IsSelectedONA");
		}
	}

	private bool _isSelectedSunEl;

	public bool IsSelectedSunEl
	{
		get
		{
			return _isSelectedSunEl;
		}
		set
		{
			_isSelectedSunEl = value;
			sunElSelected = value;
			NotifyPropertyChanged("IsSelectedSunEl");
		}
	}

	private bool _isSelectedDate;

	public bool IsSelectedDate
	{
		get
		{
			return _isSelectedDate;
		}
		set
		{
			_isSelectedDate = value;
			dateSelected = value;
			NotifyPropertyChanged("IsSelectedDate");
		}
	}

	private bool _isSelectedTimeOfDay;

	public bool IsSelectedTimeOfDay
	{
		get
		{
			return _isSelectedTimeOfDay;
		}
		set
		{
			_isSelectedTimeOfDay = value;
			timeOfDaySelected = value;
			NotifyPropertyChanged("IsSelectedTimeOfDay");
		}
	}

	private DateTime _startOfDay;

	public DateTime StartOfDay
	{
		get
		{
			return _startOfDay;
		}
		set
		{
			_startOfDay = value;
			startOfDayFilter = value;
			NotifyPropertyChanged("StartOfDay");
		}
	}

	private DateTime _endOfDay;

	public DateTime EndOfDay
	{
		get
		{
			return _endOfDay;
		}
		set
		{
			_endOfDay = value;
			endOfDayFilter = value;
			NotifyPropertyChanged("EndOfDay");
		}
	}
}
