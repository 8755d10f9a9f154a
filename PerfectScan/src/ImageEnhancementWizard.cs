using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Imaging;

namespace PerfectScan
{
    /// <summary>
    /// class describing image enhancment wizard
    /// steps of wizard are inherited from image processor class
    /// wizard maintains independent workcycle of different enhancment operations
    /// through graphical user interface 
    /// </summary>
    public class ImageEnhancementWizard 
    {
        /// <summary>
        /// Image acquitision workflow involves two steps:
        /// 1. perspective correction
        /// 2. color enhancement
        /// </summary>
        public enum StepEnum
        {
            PerspectiveCorrection,  // perspective correction image operation
            ColorEnhancement,     // color filtering image operation
        }
        /// <summary>
        /// current step in workflow
        /// </summary>
        private StepEnum _currentStep;

        /// <summary>
        /// reference to image acquisition finished callback function
        /// this finsh callback is called when whole cycle is completed
        /// </summary>
        public delegate void ImageAcqFinishedHandler(WriteableBitmap bitmap);
        private ImageAcqFinishedHandler _imageAcqFinishedHandler;

        /// <summary>
        /// original bitmap resulted from acqusistion which is corrected
        /// </summary>
        private WriteableBitmap _originalBitmap;

        /// <summary>
        /// original image file name
        /// </summary>
        private String _tempOriginalImageFileName;

        /// <summary>
        /// image bitmap after perspective correction
        /// </summary>
        private WriteableBitmap _correctedBitmap;

        /// <summary>
        /// corrected image file name
        /// </summary>
        private String _tempCorrectedImageFileName;

        /// <summary>
        /// correction points of perspective correctors
        /// </summary>
        private Point[] _corrPoints;

        /// <summary>
        /// object implementing perspectiove correction operation
        /// </summary>
        private PerspectiveCorrector _perspectiveCorrector;

        /// <summary>
        /// object implementing color enhancement operation
        /// </summary>
        private ImageAutoEnhancer _imageAutoEnhancer;

        /// <summary>
        /// canvas owning wizard dialog
        /// </summary>
        private Canvas _hostCanvas;

        /// <summary>
        /// tool bar owned by wizard
        /// </summary>
        private ToolBar _toolBar;

        /// <summary>
        /// initialize internal structures according to wizards state variables
        /// </summary>
        /// <param name="originalBitmap"> acquired image bitmap to be modified</param>
        /// <param name="step"> workflow step to start with</param>
        /// <param name="stepParams"> saved parameters of the step</param>
        private void Initialize(
            WriteableBitmap originalBitmap,
            String tempOriginalImageFileName,
            WriteableBitmap correctedBitmap,
            String tempCorrectedImageFileName,
            Point[] correctionPoints,
            StepEnum step,
            Object stepParams,
            ImageAcqFinishedHandler imageAcqFinishedHandler,
            Canvas hostCanvas,
            ToolBar hostToolBar)
        {
            _originalBitmap = originalBitmap;
            _correctedBitmap = correctedBitmap;
            _imageAcqFinishedHandler = imageAcqFinishedHandler;
            _corrPoints = correctionPoints;
            // Random names are generated once and kept, so repeated saves while suspended
            // overwrite the same temporary files.
            _tempOriginalImageFileName = tempOriginalImageFileName != null ? tempOriginalImageFileName : ScannedDocument.GetRandomName();
            _tempCorrectedImageFileName = tempCorrectedImageFileName != null ? tempCorrectedImageFileName : ScannedDocument.GetRandomName();
            _hostCanvas = hostCanvas;
            _toolBar = hostToolBar;
            SetWizardStep(step, stepParams);
        }


        /// <summary>
        /// construct wizard object
        /// initialize wizard according to original acquired image
        /// </summary>
        /// <param name="imageAcqFinishedHandler"> callback executed when workflow is completed</param>
        /// <param name="hostCanvas"> canvas serving as container for wizard dialog</param>
        /// <param name="hostToolBar"> tool bar serving as container for wizard dialog</param>
        public ImageEnhancementWizard( 
            WriteableBitmap originalBitmap,
            ImageAcqFinishedHandler imageAcqFinishedHandler,
            Canvas hostCanvas,
            ToolBar hostToolBar
        )
        {
            // A new session starts at perspective correction with no saved parameters, which makes
            // the corrector detect the document corners itself.
            Initialize( originalBitmap, null, null, null, null, 
                        StepEnum.PerspectiveCorrection, null,
                        imageAcqFinishedHandler, hostCanvas, hostToolBar);
        }

        /// <summary>
        /// construct wizard object
        /// initialize wizard according to saved wizard state
        /// </summary>
        /// <param name="imageAcqFinishedHandler"> callback executed when workflow is completed</param>
        /// <param name="hostCanvas"> canvas serving as container for wizard dialog</param>
        /// <param name="hostToolBar"> tool bar serving as container for wizard dialog</param>
        public ImageEnhancementWizard(
            ImageEnhancementWizardState state,
            ImageAcqFinishedHandler imageAcqFinishedHandler,
            Canvas hostCanvas,
            ToolBar hostToolBar
         )
        {
            // construct bitmaps
            WriteableBitmap originalBitmap = null;
            // Images are reloaded from temporary files written by SaveTemporaryImages; each file
            // must exist or opening it throws.
            if (state._originalImageFileName != null)
            {
                IsolatedStorageFileStream originalImageFile = new IsolatedStorageFileStream(
                                          FS.GetTempImagePath(state._originalImageFileName),
                                          FileMode.Open, IsolatedStorageFile.GetUserStoreForApplication());
                // A 0 x 0 bitmap is a placeholder whose size comes from SetSource decoding the
                // file.
                originalBitmap = new WriteableBitmap(0, 0);
                originalBitmap.SetSource(originalImageFile);
                originalImageFile.Close();
            }
            WriteableBitmap correctedBitmap = null;
            if (state._correctedImageFileName != null)
            {
                IsolatedStorageFileStream correctedImageFile = new IsolatedStorageFileStream(
                                          FS.GetTempImagePath(state._correctedImageFileName),
                                          FileMode.Open, IsolatedStorageFile.GetUserStoreForApplication());
                correctedBitmap = new WriteableBitmap(0, 0);
                correctedBitmap.SetSource(correctedImageFile);
                correctedImageFile.Close();
            }
            // init state
            Initialize(originalBitmap, state._originalImageFileName,
                       correctedBitmap, state._correctedImageFileName, 
                       state._correctionPoints,
                       state._currentStep, state._currentStepParameters,
                       imageAcqFinishedHandler,
                       hostCanvas, 
                       hostToolBar);
        }

        public StepEnum CurrentStep
        {
            get { return _currentStep; }
        }

        /// <summary>
        /// deatach from wizard and stop processing 
        /// </summary>
        public void Close()
        {
            // deattach from current step
            if(_perspectiveCorrector != null)
            {
                _perspectiveCorrector.Deattach();
            }
            if (_imageAutoEnhancer != null)
            {
                _imageAutoEnhancer.Deattach();
            }
        }

        /// <summary>
        /// save current state into state structure
        /// </summary>
        public ImageEnhancementWizardState SaveToStateStructure()
        {
            // create state structure
            ImageEnhancementWizardState wizardState = new ImageEnhancementWizardState();

            // store files with images; the corrected one is written only once it exists
            wizardState._originalImageFileName = _tempOriginalImageFileName;
            wizardState._correctedImageFileName = _correctedBitmap != null ? _tempCorrectedImageFileName : null;

            // perspective correction parameters
            wizardState._correctionPoints = _corrPoints;

            // save current step and its parameters
            wizardState._currentStep = _currentStep;
            // Exactly one processor exists for the current step, so only that step's state is
            // read.
            wizardState._currentStepParameters = null;  // no parameters by default
            switch (_currentStep)
            {
                case StepEnum.PerspectiveCorrection:
                    wizardState._currentStepParameters = _perspectiveCorrector.GetState();
                    break;
                case StepEnum.ColorEnhancement:
                    wizardState._currentStepParameters = _imageAutoEnhancer.GetState();
                    break;
            }
            // return created state
            return wizardState;
        }

        /// <summary>
        /// save original and corrected images into temporary image files
        /// </summary>
        public void SaveTemporaryImages()
        {
            // Saved at JPEG quality 100; nothing is written for bitmaps that are null, such as the
            // corrected image before the first step completes.
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

            // store original image
            if(_originalBitmap != null)
            {
                IsolatedStorageFileStream originalImageFile = new IsolatedStorageFileStream(
                                          FS.GetTempImagePath(_tempOriginalImageFileName), 
                                          FileMode.Create, 
                                          FileAccess.Write,
                                          FileShare.ReadWrite,
                                          store);
                _originalBitmap.SaveJpeg(originalImageFile, _originalBitmap.PixelWidth, _originalBitmap.PixelHeight, 0, 100);
                originalImageFile.Close();
            }

            // store corrected image
            if (_correctedBitmap != null)
            {
                IsolatedStorageFileStream correctedImageFile = new IsolatedStorageFileStream(
                                          FS.GetTempImagePath(_tempCorrectedImageFileName), 
                                          FileMode.Create, 
                                          FileAccess.Write,
                                          FileShare.ReadWrite,
                                          store);
                _correctedBitmap.SaveJpeg(correctedImageFile, _correctedBitmap.PixelWidth, _correctedBitmap.PixelHeight, 0, 100);
                correctedImageFile.Close();
            }
        }

        /// <summary>
        /// to be called when NEXT button pressed
        /// depending of current step changes current step to next or executes finish action
        /// </summary>
        public void NextStep()
        {
            switch (_currentStep)
            {
                case StepEnum.PerspectiveCorrection:
                    // obtain corrected image and correction parameters
                    _correctedBitmap = _perspectiveCorrector.GetCorrected();
                    _corrPoints = _perspectiveCorrector.GetCurrentCorrectionPoints();
                    // go to color enhancement
                    SetWizardStep(StepEnum.ColorEnhancement, null);
                    break;
                case StepEnum.ColorEnhancement:
                    // apply color enhancement transformation
                    WriteableBitmap resultBitmap = _imageAutoEnhancer.GetEnhanced();
                    // execute finish callback
                    _imageAcqFinishedHandler(resultBitmap);
                    break;
            }
        }

        /// <summary>
        /// to be called when previous button is pressed
        /// switches between steps
        /// </summary>
        /// <returns>true if workflow is finished and pevious step not applicable</returns>
        public bool PreviousStep()
        {
            // Returns true only at the first step, telling the caller to leave the wizard;
            // stepping back drops the correction so it must be redone.
            bool result = false;
            switch (_currentStep)
            {
                case StepEnum.ColorEnhancement:
                    // drop intermediate results
                    _correctedBitmap = null;
                    _corrPoints = null;
                    // go to perpective corrector
                    SetWizardStep(StepEnum.PerspectiveCorrection,
                                  null);  // do not restore state
                    break;
                case StepEnum.PerspectiveCorrection:
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// callback on PerspectiveCorrector processed event
        /// </summary>
        /// <param name="bitmap"></param>
        private void PerspectiveCorrectionCompletedHandler(WriteableBitmap bitmap)
        {
            _correctedBitmap = bitmap;
        }

        /// <summary>
        /// creates and destroys operation objects for image operations corresponding to workflow steps
        /// </summary>
        private void SetWizardStep(StepEnum step, Object stepParams)
        {
            // set current step
            _currentStep = step;
            // The toolbar is hidden while processors change, since each step's processor adds its
            // own buttons, and shown again at the end.
            _toolBar.Hide();
            if (_perspectiveCorrector != null)
            {
                // Both possible processors are detached before a new one is made so none stays on
                // the host canvas.
                _perspectiveCorrector.Deattach();
                _perspectiveCorrector = null;
            }
            if (_imageAutoEnhancer != null)
            {
                _imageAutoEnhancer.Deattach();
                _imageAutoEnhancer = null;
            }
            switch (_currentStep)
            {
                case StepEnum.PerspectiveCorrection:
                    // create perspective corrector object
                    _perspectiveCorrector = new PerspectiveCorrector(
                                            PerspectiveCorrector.Mode.WIZARD,
                                            _hostCanvas,
                                            _originalBitmap,
                                            (int)_hostCanvas.Width,
                                            (int)_hostCanvas.Height,
                                            _toolBar,
                                            stepParams,
                                            (stepParams == null));  // detect corner of doc if no state of not started
                    _perspectiveCorrector.ImageProcessed += PerspectiveCorrectionCompletedHandler;
                    break;
                case StepEnum.ColorEnhancement:
                    // create image autoenhancer object
                    _imageAutoEnhancer = new ImageAutoEnhancer(
                                            _hostCanvas,
                                            _correctedBitmap,
                                            (int)_hostCanvas.Width,
                                            (int)_hostCanvas.Height,
                                            _toolBar,
                                            stepParams);
                    break;
            }
            _toolBar.SetVisible(true);
            _toolBar.Show();
        }
    }
}
