/*
 * Drives a single form page for recording a "Good Practice" or "Close Call" observation: it
 * gathers personal details, a project, free text, a risk level and photos, then packs them into
 * one byte bundle and hands it to a sender. Personal details and the chosen project are restored
 * from stored settings when the page is built and saved again when it disappears. Photos live in
 * the photos collection and, in the same order, as children of PhotosStack, and several methods
 * rely on that pairing by index. After submission the form is hidden and a one-second timer polls
 * the transfer until it finishes, sharing the runTimer flag with the close button, OnAppearing and
 * OnDisappearing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ExifLib;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace Observations
{
    public partial class ObservationPage : ContentPage
    {
        private bool isGoodPractice;
        /// <summary>
        /// Shared stop flag for the one-second CheckTransmit timer; the timer keeps running only
        /// while this stays true.
        /// </summary>
        private bool runTimer;
        /// <summary>
        /// Captured from the controls before any red highlighting, so validation and reset can
        /// restore the normal look.
        /// </summary>
        private Color fieldBackgroundColour;
        private Color segmentedControlBackgroundColour;
        /// <summary>
        /// False while ReloadHeaderAnswers is restoring stored answers, so restoring the anonymous
        /// switch doesn't prompt the user for confirmation.
        /// </summary>
        private bool answerReloadFinished;
        /// <summary>
        /// Set only when a submission goes to orgConfig.ServiceURL; CheckTransmit reads its Value
        /// on that path.
        /// </summary>
        private Guid? nonMDTTransferId;
        /// <summary>
        /// Must stay in the same order and count as PhotosStack.Children, because deletion and
        /// resizing map one to the other by index.
        /// </summary>
        protected ObservableCollection<PhotoItem> photos = new ObservableCollection<PhotoItem>();
        private Dictionary<int, Project> projects;
        private Project selectedProject;
        private OrganisationConfig orgConfig;
        /// <summary>
        /// Stays null until a first location fix arrives; the distance warning is skipped while it
        /// is null.
        /// </summary>
        private Position currentPosition;
        /// <summary>
        /// Set in the constructor when the project list can't be loaded; OnAppearing then shows an
        /// alert and pops the page.
        /// </summary>
        private bool projectsLoadFailed;
        /// <summary>
        /// Set when the user declines the anonymous prompt, so the switch-off event that follows
        /// leaves the fields untouched.
        /// </summary>
        private bool anonymousCancelFlag;

        /// <summary>
        /// Thumbnail size is 80% of the main page's shorter side, e.g. a 400 by 800 page gives
        /// (int)(400 * 0.8) = 320.
        /// </summary>
        int thumbSize = (int)(Math.Min(Application.Current.MainPage.Width, Application.Current.MainPage.Height) * 0.8);

        public ObservationPage(bool isGoodPractice, OrganisationConfig orgConfig, int? projectID, List<Func<Tuple<byte[],int>>> linkedImages)
        {
            this.orgConfig = orgConfig;
            try
            {
                // Projects are stored per organisation; any exception from loading is only
                // recorded here and reported later in OnAppearing.
                projects = Project.LoadProjects("Projects_" + orgConfig.Id);
            }
            catch
            {
                projectsLoadFailed = true;
            }

            this.isGoodPractice = isGoodPractice;
            InitializeComponent();

            PhotoLayout.LayoutChanged += PhotoLayout_LayoutChanged;

            // Read right after InitializeComponent so these are the colours defined for the
            // controls.
            fieldBackgroundColour = EmailEntry.BackgroundColor;
            segmentedControlBackgroundColour = RiskLevelSelector.BackgroundColor;

            // Re-adds the scroller with constraints: full parent width and a height of min(width *
            // 0.75, page Height - 40), e.g. width 400 and page height 600 give min(300, 560) =
            // 300.
            PhotoLayout.Children.Remove(PhotosScroller);
            PhotoLayout.Children.Add(PhotosScroller,
                null,
                null,
                Constraint.RelativeToParent((p) => p.Width),
                Constraint.RelativeToParent((p) => Math.Min(p.Width * 0.75, Height - 40)));

            // Both modes reuse the same two editors and only relabel them; PrepareDataForSubmit
            // writes the second editor under a different element name depending on the mode.
            if (isGoodPractice)
            {
                MainGrid.BackgroundColor = Color.FromHex("#00B140");
                Title = "Good Practice";
                RiskLevelLayout.IsVisible = false;
                WhatDidYouSeeLabel.Text = "What did you see and what were the benefits?";
                WhatDidYouDoLabel.Text = "Who should be recognised";
                ResolvedLayout.IsVisible = false;
            }
            else
            {
                MainGrid.BackgroundColor = Color.FromHex("#FDB913");
                Title = "Close Call";
                RiskLevelLayout.IsVisible = true;
                RequestNotificationLayout.IsVisible = orgConfig.IncludeRequestNotification;
                ResolvedLayout.IsVisible = orgConfig.IncludeResolved;
            }

            SupplierLayout.IsVisible = orgConfig.IncludeSupplier;
            ManagerEmailLayout.IsVisible = orgConfig.IncludeManagerEmail;

            // Date and time are preset to now; Reset_Clicked sets them back to now as well.
            ObservationDatePicker.Date = DateTime.Now;
            ObservationTimePicker.Time = DateTime.Now.TimeOfDay;

            // Runs after the visibility setup, so restoring the anonymous switch can hide the
            // notification and personal-detail layouts that were shown above.
            ReloadHeaderAnswers(projectID);

            if (linkedImages != null)
            {
                LoadLinkedImages(linkedImages);
            }
        }

        protected async void TakePhoto_Clicked(object sender, EventArgs e)
        {
            // The button stays disabled across the awaits so a second tap can't start another
            // capture.
            TakePhotoButton.IsEnabled = false;

            bool perm = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera) == PermissionStatus.Granted;
            if (!perm)
            {
                // RequestPermissionsAsync returns a dictionary keyed by permission, so the
                // camera's status is read from it.
                perm = (await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera))[Permission.Camera] == PermissionStatus.Granted;
            }

            if (perm)
            {
                var photo = await NorneVia.Camera.TakePhoto(new NorneVia.CameraOptions
                {
                    jpegQualityPercentage = Settings.JpegQuality,
                    MaxResolution = Settings.MaxPhotoRes,
                    ThumbnailResolution = thumbSize,
                });

                // A null result, such as a cancelled capture, leaves the form unchanged.
                if (photo != null)
                {
                    // The thumbnail source builds a new MemoryStream each time it is read, so the
                    // image can be loaded more than once; the float cast gives a fractional
                    // aspect, e.g. 4000 / 3000 = 1.333 rather than 1.
                    var item = new PhotoItem
                    {
                        Data = photo.data,
                        Thumbnail = ImageSource.FromStream(() => new MemoryStream(photo.thumbnailData)),
                        aspect = (float)photo.width / photo.height
                    };

                    // Adding to photos and then to the scroller keeps both lists in step at the
                    // same index.
                    photos.Add(item);

                    AddPhotoToScroller(item);

                    NoPhotosLayout.IsVisible = false;
                    PhotoLayout.IsVisible = true;
                    PhotosRequiredLabel.IsVisible = false;
                }
            }
            else
            {
                DisplayAlert("Camera Permissions Required", "You have denied permission for this app to access the camera.\nTaking photos will not work until camera access is granted.", "OK");
            }

            TakePhotoButton.IsEnabled = true;
        }

        protected async void GalleryPhoto_Clicked(object sender, EventArgs e)
        {
            GalleryPhotoButton.IsEnabled = false;

            var file = await MediaPicker.PickPhotoAsync();
            if (file != null)
            {
                using (var s = await file.OpenReadAsync())
                using (MemoryStream m = new MemoryStream())
                {
                    // The picked file is copied into memory in full before any resizing.
                    s.CopyTo(m);
                    byte[] tempPhotoData = m.ToArray();

                    var item = LoadPhotoFromFileData(tempPhotoData);

                    photos.Add(item);

                    AddPhotoToScroller(item);

                    NoPhotosLayout.IsVisible = false;
                    PhotoLayout.IsVisible = true;
                    PhotosRequiredLabel.IsVisible = false;
                }
            }

            GalleryPhotoButton.IsEnabled = true;
        }

        /// <summary>
        /// Each photo becomes a grid holding the image and a tappable "X" frame that asks before
        /// deleting that specific item.
        /// </summary>
        private void AddPhotoToScroller(ObservationPage.PhotoItem item)
        {
            var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0, Margin = 0, Padding = 0, VerticalOptions = LayoutOptions.Center };
            var image = new FFImageLoading.Forms.CachedImage
            {
                Source = item.Thumbnail,
                DownsampleToViewSize = false,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            grid.Children.Add(image);

            var closeLayout = new Frame
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = 3,
                Padding = 3,
                HasShadow = false,
            };
            closeLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => DeletePhoto(item)),
            });
            closeLayout.Content = new Label { Text = "X", TextColor = Color.Black, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };

            grid.Children.Add(closeLayout);

            PhotosStack.Children.Add(grid);

            // Sizing waits a quarter second so the scroller has a laid-out size; the callback
            // returns false, so it runs once. Example: scroller height 300 and aspect 1.5 give
            // width 450, capped at 0.85 * 400 = 340 for a 400-wide scroller, then height 340 / 1.5
            // ≈ 226.7.
            Device.StartTimer(TimeSpan.FromSeconds(0.25), () =>
            {
                double width = PhotosScroller.Height * item.aspect;
                grid.WidthRequest = Math.Min(width, PhotosScroller.Width * 0.85);
                grid.HeightRequest = grid.WidthRequest / item.aspect;

                PhotosScroller.ScrollToAsync(grid, ScrollToPosition.Center, true);
                return false;
            });
        }

        private async void PhotoDeleteButton_Clicked(object sender, EventArgs e)
        {
            var answer = await DisplayAlert("Remove Photo?", null, "Remove", "Cancel");
            if (answer)
            {
                // The photo comes from the button's CommandParameter, and its index in photos is
                // also taken as its index in PhotosStack.
                var item = (PhotoItem)((Button)sender).CommandParameter;
                int index = photos.IndexOf(item);
                PhotosStack.Children.RemoveAt(index);
                photos.Remove(item);
                if (photos.Count() == 0)
                {
                    NoPhotosLayout.IsVisible = true;
                    PhotoLayout.IsVisible = false;
                }
            }
        }

        private async void DeletePhoto(ObservationPage.PhotoItem photo)
        {
            var answer = await DisplayAlert("Remove Photo?", null, "Remove", "Cancel");
            if (answer)
            {
                // The index must be read before removing from photos, because it is also used to
                // remove the matching child of PhotosStack.
                int index = photos.IndexOf(photo);
                PhotosStack.Children.RemoveAt(index);
                photos.Remove(photo);
                if (photos.Count() == 0)
                {
                    NoPhotosLayout.IsVisible = true;
                    PhotoLayout.IsVisible = false;
                }
            }
        }

        private ObservationPage.PhotoItem LoadPhotoFromFileData(byte[] tempPhotoData, int? exifOrientationOverride = null)
        {
            // Produces two resized copies from the same source bytes: the stored photo, limited by
            // Settings.MaxPhotoRes and Settings.JpegQuality, and a thumbnail at thumbSize and
            // quality 100 that also reports the aspect. The optional orientation override is
            // passed to both resizes.
            var orientation = ExifReader.ReadJpeg(new MemoryStream(tempPhotoData)).Orientation;

            var photoData = Utils.Platform.ResizePhoto(tempPhotoData, Settings.MaxPhotoRes, Settings.JpegQuality, exifOrientationOverride);
            var thumbnailData = Utils.Platform.ResizePhoto(tempPhotoData, thumbSize, 100f, out float aspect, exifOrientationOverride);

            var item = new ObservationPage.PhotoItem
            {
                Data = photoData,
                Thumbnail = ImageSource.FromStream(() => new MemoryStream(thumbnailData)),
                aspect = aspect
            };

            return item;
        }

        public void LoadLinkedImages(List<Func<Tuple<byte[], int>>> externalPhotoData)
        {
            // Each image function is called and resized on a worker thread; only the collection
            // and view changes are posted to the main thread.
            Task.Run(() =>
            {
                PhotoItem lastItem = null;
                foreach (var f in externalPhotoData)
                {
                    var output = f();
                    lastItem = LoadPhotoFromFileData(output.Item1, output.Item2);
                    // A copy made inside the loop, so each posted callback adds its own item
                    // rather than whatever lastItem holds when the callback runs.
                    var item = lastItem;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        photos.Add(item);
                        var image = new FFImageLoading.Forms.CachedImage
                        {
                            Source = item.Thumbnail,
                            DownsampleToViewSize = true,
                            Aspect = Aspect.AspectFit,
                        };

                        PhotosStack.Children.Add(image);
                    });
                }

                // Posted after every per-image callback; it reveals the photo area, sizes the
                // children through PhotoLayout_LayoutChanged and scrolls to the last one.
                Device.BeginInvokeOnMainThread(() =>
                {
                    NoPhotosLayout.IsVisible = false;
                    PhotoLayout.IsVisible = true;
                    PhotosRequiredLabel.IsVisible = false;
                    PhotoLayout_LayoutChanged(null, null);
                    PhotosScroller.ScrollToAsync(PhotosStack.Children.Last(), ScrollToPosition.Center, true);
                });
            });
        }

        private void CouldntTakePhoto_Toggled(object sender, ToggledEventArgs e)
        {
            // When the switch is on, the photo buttons are hidden, and Validate no longer requires
            // a photo.
            PhotoButtonsLayout.IsVisible = !CouldntTakePhoto.IsToggled;
            PhotosRequiredLabel.IsVisible = false;
        }

        protected async void Anonymous_Toggled(object sender, EventArgs e)
        {
            if (AnonymousSwitch.IsToggled)
            {
                // While stored answers are still being restored, confirm is true without any
                // prompt, so the anonymous state saved earlier is reapplied silently.
                bool confirm = !answerReloadFinished || await DisplayAlert("Submit Anonymously?", "Are you sure you wish to submit this observation anonymously?\nYou will not receive a copy of your submission without providing an email address.", "Yes", "No");

                if (confirm)
                {
                    ManagerEmailEntry.IsEnabled = false;
                    EmailEntry.IsEnabled = false;
                    NameEntry.IsEnabled = false;
                    TelephoneEntry.IsEnabled = false;
                    // The literal "Anonymous" fills each field; Validate and ValidateEmailField
                    // accept it as an email value, and it is saved and submitted as is.
                    ManagerEmailEntry.Text = "Anonymous";
                    EmailEntry.Text = "Anonymous";
                    NameEntry.Text = "Anonymous";
                    TelephoneEntry.Text = "Anonymous";
                    RequestNotificationLayout.IsVisible = false;
                    RequestNotificationSwitch.IsToggled = false;
                    PersonDetailLayout.IsVisible = false;
                }
                else
                {
                    // Setting the switch back off raises this handler again; the flag makes that
                    // second call return before the fields are cleared.
                    anonymousCancelFlag = true;
                    AnonymousSwitch.IsToggled = false;
                }
            }
            else
            {
                if (anonymousCancelFlag)
                {
                    anonymousCancelFlag = false;
                    return;
                }
                ManagerEmailEntry.IsEnabled = true;
                EmailEntry.IsEnabled = true;
                NameEntry.IsEnabled = true;
                TelephoneEntry.IsEnabled = true;
                // Turning anonymous off clears the fields rather than restoring what was there
                // before.
                ManagerEmailEntry.Text = "";
                EmailEntry.Text = "";
                NameEntry.Text = "";
                TelephoneEntry.Text = "";
                // Recomputes the same condition the constructor uses for the notification option.
                RequestNotificationLayout.IsVisible = !isGoodPractice && orgConfig.IncludeRequestNotification;
                PersonDetailLayout.IsVisible = true;
            }
        }

        private void RiskLevelSelector_OnSegmentSelected(object sender, Plugin.Segmented.Event.SegmentSelectEventArgs e)
        {
            // Clears the red highlight that Validate sets when no risk level was chosen.
            RiskLevelSelector.BackgroundColor = segmentedControlBackgroundColour;
        }

        protected void Entries_TextChanged(object sender, EventArgs e)
        {
            (sender as View).BackgroundColor = fieldBackgroundColour;
        }

        protected void Entries_Unfocused(object sender, EventArgs e)
        {
            // Only the two email fields are checked when focus leaves; the other fields are
            // checked only on submit.
            if (sender == EmailEntry || sender == ManagerEmailEntry)
            {
                ValidateEmailField((Entry)sender);
            }
        }

        /// <summary>
        /// Every failed check marks its field, but only the first failure scrolls, because ok is
        /// still true only then. So the order of these checks decides where the page scrolls. The
        /// result guarantees a selected project, a risk level for close calls, and a photo unless
        /// CouldntTakePhoto is on.
        /// </summary>
        private bool Validate()
        {
            bool ok = true;

            if (selectedProject == null)
            {
                SelectedProjectLabel.Text = "No Project Selected";
                SelectedProjectLabel.TextColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(SelectProjectButton, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            // Empty email fields pass; only non-empty text other than "Anonymous" has to be a
            // valid address.
            if (!string.IsNullOrEmpty(EmailEntry.Text) && EmailEntry.Text != "Anonymous" && !Utils.IsValidEmailAddress(EmailEntry.Text))
            {
                EmailEntry.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(EmailEntry, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            if (!string.IsNullOrEmpty(ManagerEmailEntry.Text) && ManagerEmailEntry.Text != "Anonymous" && !Utils.IsValidEmailAddress(ManagerEmailEntry.Text))
            {
                ManagerEmailEntry.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(ManagerEmailEntry, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            if (string.IsNullOrWhiteSpace(WhatDidYouSeeEditor.Text))
            {
                WhatDidYouSeeEditor.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(WhatDidYouSeeEditor, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            if (string.IsNullOrWhiteSpace(WhatDidYouDoEditor.Text))
            {
                WhatDidYouDoEditor.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(WhatDidYouDoEditor, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            if (string.IsNullOrWhiteSpace(LocationEntry.Text))
            {
                LocationEntry.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(LocationEntry, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            // A SelectedSegment of -1 means no risk level is chosen; good-practice forms skip this
            // check because they have no risk level.
            if (RiskLevelSelector.SelectedSegment == -1 && !isGoodPractice)
            {
                RiskLevelSelector.BackgroundColor = Color.Red;
                if (ok)
                {
                    PageScroller.ScrollToAsync(RiskLevelSelector, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            if (photos.Count == 0 && !CouldntTakePhoto.IsToggled)
            {
                PhotosRequiredLabel.IsVisible = true;
                if (ok)
                {
                    PageScroller.ScrollToAsync(PhotosScroller, ScrollToPosition.Center, true);
                }
                ok = false;
            }

            return ok;
        }

        private void ValidateEmailField(Entry field)
        {
            // Uses the same acceptance rule as Validate: empty, "Anonymous" or a valid address.
            if (string.IsNullOrEmpty(field.Text) || field.Text == "Anonymous" || Utils.IsValidEmailAddress(field.Text))
            {
                field.BackgroundColor = fieldBackgroundColour;
            }
            else
            {
                field.BackgroundColor = Color.Red;
            }
        }

        protected async void Reset_Clicked(object sender, EventArgs e)
        {
            // Focus is dropped before the alert and again after the reset, so an open keyboard or
            // editor doesn't stay attached to cleared fields.
            UnfocusAny(MainStack);
            var answer = await DisplayAlert("Reset Form?", null, "Reset", "Cancel");
            if (answer)
            {
                // SetProject(null) clears the project labels and their red colour.
                SetProject(null);
                ObservationDatePicker.Date = DateTime.Now;
                ObservationTimePicker.Time = DateTime.Now.TimeOfDay;
                SupplierEntry.Text = "";
                NameEntry.Text = "";
                LocationEntry.Text = "";
                TelephoneEntry.Text = "";
                ManagerEmailEntry.Text = "";
                EmailEntry.Text = "";
                // Switching anonymous off through Anonymous_Toggled also clears and re-enables the
                // personal fields and shows the detail layouts again.
                AnonymousSwitch.IsToggled = false;
                RiskLevelSelector.SelectedSegment = -1;
                WhatDidYouSeeEditor.Text = "";
                WhatDidYouDoEditor.Text = "";
                ResolvedSwitch.IsToggled = false;
                // photos and PhotosStack are cleared together to keep their indexes aligned.
                photos.Clear();
                PhotosStack.Children.Clear();
                RequestNotificationSwitch.IsToggled = false;
                NoPhotosLayout.IsVisible = true;
                PhotoLayout.IsVisible = false;
                CouldntTakePhoto.IsToggled = false;
                WhatDidYouSeeEditor.BackgroundColor = fieldBackgroundColour;
                WhatDidYouDoEditor.BackgroundColor = fieldBackgroundColour;
                LocationEntry.BackgroundColor = fieldBackgroundColour;
                RiskLevelSelector.BackgroundColor = segmentedControlBackgroundColour;
                PhotosRequiredLabel.IsVisible = false;
                await PageScroller.ScrollToAsync(0, 0, true);
                UnfocusAny(MainStack);
            }
        }

        protected async void Submit_Clicked(object sender, EventArgs e)
        {
            SubmitButton.IsEnabled = false;
            UnfocusAny(MainStack);

            // Validate guarantees that selectedProject is not null, which CreateDistanceWarning
            // and PrepareDataForSubmit both dereference.
            if (Validate())
            {
                string message = CreateDistanceWarning();

                // A null message shows the prompt with only its title.
                var answer = await DisplayAlert("Submit Observation?", message, "Submit", "Cancel");
                if (answer)
                {
                    ShowTransmittingMessage();
                    var data = PrepareDataForSubmit();
                    // Without a service URL the bundle goes to the MDT instance; otherwise a
                    // transfer is started and its id kept for CheckTransmit.
                    if (string.IsNullOrWhiteSpace(orgConfig.ServiceURL))
                    {
                        BraraVo.MDT.Instance.SendData(data);
                    }
                    else
                    {
                        nonMDTTransferId = NonMDTTransfers.StartNewTransfer(data, orgConfig.ServiceURL);
                    }
                }
            }

            SubmitButton.IsEnabled = true;
        }

        private string CreateDistanceWarning()
        {
            string message = null;

            // The warning applies only when the selected project is the stored default for this
            // organisation, a position is known and the project has non-zero coordinates; it fires
            // when CoordDistance exceeds 1609.344.
            if (int.TryParse(Database.GetSetting("SelectedProjectID_" + orgConfig.Id), out int defaultProjectId)
                && currentPosition != null
                && selectedProject.Id == defaultProjectId
                && selectedProject.Latitude != 0 && selectedProject.Longitude != 0)
            {
                var dist = Utils.CoordDistance(currentPosition.Latitude, currentPosition.Longitude, selectedProject.Latitude, selectedProject.Longitude);
                if (dist > 1609.344)
                {
                    message = "WARNING: The selected project is " + Utils.formatDistance(dist) + " away from your current location.";
                }
            }

            return message;
        }

        private byte[] PrepareDataForSubmit()
        {
            int selectedProjectID = selectedProject.Id;

            // With SetElementValue, a null text adds no element, while an empty string adds an
            // empty one.
            XElement xml = new XElement("Observation");
            xml.SetElementValue("ObservationType", isGoodPractice ? "Good Practice" : "Close Call");
            xml.SetElementValue("Date", ObservationDatePicker.Date.ToString("yyyy-MM-dd"));
            // The TimeSpan default format, e.g. "14:05:00".
            xml.SetElementValue("Time", ObservationTimePicker.Time.ToString());
            xml.SetElementValue("OrganisationID", orgConfig.Id);
            xml.SetElementValue("ProjectID", selectedProjectID);
            xml.SetElementValue("Supplier", SupplierEntry.Text);
            xml.SetElementValue("Name", NameEntry.Text);
            xml.SetElementValue("Location", LocationEntry.Text);
            xml.SetElementValue("Telephone", TelephoneEntry.Text);
            xml.SetElementValue("ManagerEmail", ManagerEmailEntry.Text);
            xml.SetElementValue("Email", EmailEntry.Text);
            xml.SetElementValue("WhatDidYouSee", WhatDidYouSeeEditor.Text);
            if (isGoodPractice)
            {
                xml.SetElementValue("WhoShouldBeRecognised", WhatDidYouDoEditor.Text);
            }
            else
            {
                xml.SetElementValue("WhatDidYouDo", WhatDidYouDoEditor.Text);
                // The risk level is taken from the text of the selected segment's child; Validate
                // has already ensured the index isn't -1.
                xml.SetElementValue("RiskLevel", RiskLevelSelector.Children[RiskLevelSelector.SelectedSegment].Text);
                xml.SetElementValue("Resolved", ResolvedSwitch.IsToggled.ToString());
                xml.SetElementValue("RequestNotification", RequestNotificationSwitch.IsToggled.ToString());
            }
            xml.SetElementValue("SubmittedDateTime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            xml.SetElementValue("AppVersion", VersionTracking.CurrentVersion);
            xml.SetElementValue("AppPlatform", Device.RuntimePlatform);

            // The bundle is a list of entries, each holding a one-byte name length, the UTF-8
            // name, a four-byte length in the platform's byte order from BitConverter, and then
            // the content. The photos come first in collection order, and the XML comes last.
            var bundleStream = new MemoryStream();
            // One GUID in its 36-character form names every file in the bundle, so the photos and
            // the XML can be matched to each other.
            var imageId = Guid.NewGuid().ToString();

            if (photos.Count() > 0)
            {
                var photoFiles = new XElement("PhotoFiles");
                xml.Add(photoFiles);
                int index = 1;
                foreach (var file in photos)
                {
                    // Numbering starts at 1, e.g. "<guid>_1.jpg" is 36 + 6 = 42 bytes, which fits
                    // the one-byte length prefix.
                    string photoFilename = imageId + "_" + index++ + ".jpg";
                    // The XML lists each photo name in the same order that the photos are written
                    // to the bundle.
                    photoFiles.Add(new XElement("PhotoFile", photoFilename));

                    var photoFilenameAsBytes = Encoding.UTF8.GetBytes(photoFilename);
                    bundleStream.WriteByte((byte)photoFilenameAsBytes.Length);
                    bundleStream.Write(photoFilenameAsBytes, 0, photoFilenameAsBytes.Length);
                    var photoLengthBytes = BitConverter.GetBytes((uint)file.Data.Length);
                    bundleStream.Write(photoLengthBytes, 0, 4);
                    bundleStream.Write(file.Data, 0, file.Data.Length);
                }
            }
            // For example "Observation " (12 bytes) + 36 + ".xml" (4 bytes) gives a 52-byte name.
            string xmlFilename = "Observation " + imageId + ".xml";
            var xmlFilenameAsBytes = Encoding.UTF8.GetBytes(xmlFilename);
            bundleStream.WriteByte((byte)xmlFilenameAsBytes.Length);
            bundleStream.Write(xmlFilenameAsBytes, 0, xmlFilenameAsBytes.Length);
            var xmlAsBytes = Encoding.UTF8.GetBytes(xml.ToString());
            var xmlLengthBytes = BitConverter.GetBytes((uint)xmlAsBytes.Length);
            bundleStream.Write(xmlLengthBytes, 0, 4);
            bundleStream.Write(xmlAsBytes, 0, xmlAsBytes.Length);

            return bundleStream.ToArray();
        }

        private void ShowTransmittingMessage()
        {
            PageScroller.IsVisible = false;
            TransmittingMessageLayout.IsVisible = true;

            // The message depends on which sender is used: the MDT path on Android says uploading
            // continues in the background, and other cases say it continues while the app runs.
            if (string.IsNullOrWhiteSpace(orgConfig.ServiceURL) && Device.RuntimePlatform == Device.Android)
            {
                TransmittingMessageLabel2.Text = "You can close this screen, and uploading will continue in the background.";
            }
            else
            {
                TransmittingMessageLabel2.Text = "You can close this screen, and uploading will continue while ever the app is running.";
            }

            runTimer = true;
            // Device.StartTimer repeats for as long as CheckTransmit returns true, which is as
            // long as runTimer stays set.
            Device.StartTimer(TimeSpan.FromSeconds(1), CheckTransmit);
        }

        private bool CheckTransmit()
        {
            if (runTimer)
            {
                bool done = false;

                if (string.IsNullOrWhiteSpace(orgConfig.ServiceURL))
                {
                    // On the MDT path, done means the instance exists and nothing at all is still
                    // transmitting, not just this submission.
                    if (BraraVo.MDT.Instance != null && BraraVo.MDT.Instance.GetItemsStillTransmitting().Count == 0)
                    {
                        done = true;
                    }
                }
                else
                {
                    // Relies on nonMDTTransferId having been set in Submit_Clicked on this same
                    // path.
                    done = !NonMDTTransfers.CheckIfTransmitting(nonMDTTransferId.Value);
                }

                if (done)
                {
                    // The indicator and second label are taken out of the layout, so the
                    // completion text stands alone; the thank-you text mentions email only when a
                    // non-anonymous email was entered.
                    TransmittingMessageLayout.Children.Remove(TransmittingIndicator);
                    TransmittingMessageLayout.Children.Remove(TransmittingMessageLabel2);
                    if (!AnonymousSwitch.IsToggled && !string.IsNullOrWhiteSpace(EmailEntry.Text))
                    {
                        TransmittingMessageLabel.Text = "Thank you. Your submission has been sent to " + orgConfig.Name +". Please check your email for a copy of the record you have sent.";
                    }
                    else
                    {
                        TransmittingMessageLabel.Text = "Thank you. Your submission has been sent to " + orgConfig.Name + ".";
                    }
                    TransmittingMessageLabel2.Text = "";
                    TransmittingIndicator.IsVisible = false;
                    TransmittingCloseButton.Text = "Close";
                    // Clearing the flag makes this call return false, which stops the timer.
                    runTimer = false;
                }
            }

            return runTimer;
        }

        protected void TransmittingClose_Clicked(object sender, EventArgs e)
        {
            // Stops the polling timer before leaving the page.
            runTimer = false;
            Navigation.PopAsync(true);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // A timer stopped by OnDisappearing is restarted when the page shows again while the
            // transmitting view is still up.
            if (TransmittingMessageLayout.IsVisible)
            {
                runTimer = true;
                Device.StartTimer(TimeSpan.FromSeconds(1), CheckTransmit);
            }

            bool locationAvailable = true;
            if (await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>() != PermissionStatus.Granted)
            {
                try
                {
                    // Any exception while requesting is treated the same as a denial.
                    if (await CrossPermissions.Current.RequestPermissionAsync<LocationWhenInUsePermission>() != PermissionStatus.Granted)
                    {
                        locationAvailable = false;
                    }
                }
                catch // Permission can't be requested for some reason on this device
                {
                    locationAvailable = false;
                }
            }

            if (locationAvailable)
            {
                // A one-second first fix; the continuation runs only on success, so a timeout or
                // failure leaves currentPosition as it was.
                CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(1)).ContinueWith(t =>
                {
                    currentPosition = new Position(t.Result.Latitude, t.Result.Longitude);
                }, TaskContinuationOptions.OnlyOnRanToCompletion);

                // The handler is added on each appearance and removed in OnDisappearing, keeping
                // one subscription while visible; listening uses a 10-second interval with a 0
                // minimum distance and is stopped only by OnRemovedFromNav.
                CrossGeolocator.Current.PositionChanged += LocationChanged;
                CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(10), 0, false);
            }

            // The load failure is recorded in the constructor and reported here, once the page is
            // showing and can display an alert and navigate.
            if (projectsLoadFailed)
            {
                await DisplayAlert("Project List Load Failed", "There was a problem loading the project list. Returning to the previous page.", "OK");
                await Navigation.PopAsync(true);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Answers are saved whenever the page disappears, including when another page is
            // pushed over it.
            SaveHeaderAnswers();
            runTimer = false;
            CrossGeolocator.Current.PositionChanged -= LocationChanged;
        }

        private void LocationChanged(object sender, PositionEventArgs e)
        {
            currentPosition = new Position(e.Position.Latitude, e.Position.Longitude);
        }

        private void UnfocusAny(Layout<View> layout)
        {
            // Recurses only into Layout<View> children; views inside other containers, such as a
            // ScrollView, are not reached.
            foreach (var v in layout.Children)
            {
                v.Unfocus();
                if (v is Layout<View>)
                {
                    UnfocusAny((Layout<View>)v);
                }
            }
        }

        private void SaveHeaderAnswers()
        {
            // The project is remembered per organisation, but the personal details are shared
            // across all organisations. A null project stores a null setting, which then fails to
            // parse on reload. Without a project list the remembered project is kept.
            if (!projectsLoadFailed)
                Database.SetSetting("SelectedProjectID_" + orgConfig.Id, selectedProject?.Id.ToString());
            // These details are saved under fixed keys, so every organisation's form restores the
            // same values.
            Database.SetSetting("EnteredSupplier", SupplierEntry.Text);
            Database.SetSetting("EnteredName", NameEntry.Text);
            Database.SetSetting("EnteredEmail", EmailEntry.Text);
            Database.SetSetting("EnteredTelephone", TelephoneEntry.Text);
            Database.SetSetting("EnteredManagerEmail", ManagerEmailEntry.Text);
            Database.SetSetting("EnteredLocation", LocationEntry.Text);
            Database.SetSetting("AnonymousSelected", AnonymousSwitch.IsToggled.ToString());
        }

        private void ReloadHeaderAnswers(int? projectId)
        {
            // An explicit project ID from the caller takes precedence over the stored one; a
            // missing or unparsable stored value leaves it null.
            if (projectId == null)
            {
                if (int.TryParse(Database.GetSetting("SelectedProjectID_" + orgConfig.Id), out int i))
                {
                    projectId = i;
                }
            }

            SetProject(projectId);

            bool anon = false;
            // A missing or unparsable value leaves anon false.
            bool.TryParse(Database.GetSetting("AnonymousSelected"), out anon);
            // The switch is set before the text fields are filled, so stored texts overwrite what
            // Anonymous_Toggled wrote into them.
            AnonymousSwitch.IsToggled = anon;

            SupplierEntry.Text = Database.GetSetting("EnteredSupplier");
            NameEntry.Text = Database.GetSetting("EnteredName");
            EmailEntry.Text = Database.GetSetting("EnteredEmail");
            TelephoneEntry.Text = Database.GetSetting("EnteredTelephone");
            ManagerEmailEntry.Text = Database.GetSetting("EnteredManagerEmail");
            LocationEntry.Text = Database.GetSetting("EnteredLocation");
            // From here on, turning anonymous on asks the user for confirmation.
            answerReloadFinished = true;
        }

        public void SetProject(int? projectId)
        {
            // Resets the red colour that Validate sets when no project is chosen.
            SelectedProjectLabel.TextColor = Color.Black;

            // An ID missing from projects, or a null projects dictionary after a failed load,
            // clears the selection.
            if (projectId != null && projects != null && projects.ContainsKey(projectId.Value))
            {
                selectedProject = projects[projectId.Value];
            }
            else
            {
                selectedProject = null;
            }

            SelectedProjectLabel.Text = selectedProject?.Name ?? "";
            // Shown as "Unit - Area" for a selected project and blank otherwise.
            ProjectDetailsLabel.Text = selectedProject == null ? "" : selectedProject.Unit + " - " + selectedProject.Area;
        }

        private async void SelectProject_Clicked(object sender, EventArgs e)
        {
            SelectProjectButton.IsEnabled = false;
            // ProjectSelectPage receives this page, the project dictionary and the current
            // position; the button stays disabled until the push completes.
            await Navigation.PushModalAsync(new ProjectSelectPage(this, projects, orgConfig, currentPosition), true);
            SelectProjectButton.IsEnabled = true;
        }

        private void OpenMap_Clicked(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new LocationMapPage(this, currentPosition), true);
        }

        public void SetLocationCoords(double latitude, double longitude)
        {
            // Five decimal places using the current culture, e.g. 51.5 and -0.1276 give "51.50000,
            // -0.12760".
            LocationEntry.Text = latitude.ToString("F5") + ", " + longitude.ToString("F5");
        }

        private void PhotoLayout_LayoutChanged(object sender, EventArgs e)
        {
            // Walks photos and PhotosStack.Children by the same index, so the two must keep
            // matching counts and order.
            for (int i = 0; i < photos.Count; ++i)
            {
                var photo = photos[i];
                var child = PhotosStack.Children[i];
                double width = PhotosScroller.Height * photo.aspect;
                // Uses the same width rule as AddPhotoToScroller: scroller height times aspect,
                // capped at 85% of the scroller width.
                child.WidthRequest = Math.Min(width, PhotosScroller.Width * 0.85);
            }
        }

        public void OnRemovedFromNav()
        {
            // Stops the listening that OnAppearing started; OnDisappearing only removes the event
            // handler.
            CrossGeolocator.Current.StopListeningAsync();
        }

        /// <summary>
        /// Data holds the resized full photo bytes that go into the bundle, Thumbnail is shown in
        /// the scroller, and aspect is width divided by height, used for sizing.
        /// </summary>
        protected class PhotoItem
        {
            public byte[] Data { get; set; }
            public ImageSource Thumbnail { get; set; }
            public float aspect;
        }
    }
}
