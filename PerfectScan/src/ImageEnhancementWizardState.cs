using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace PerfectScan
{
    /// <summary>
    /// class representing state structure of image enhancment wizard
    /// this structure is used to save an restore wizard from dormant state
    /// whole state of wizard is described by variables
    /// - original image (if not at the beginning of workflow)
    /// - corrected image (if perspective correction is completed)
    /// - correction points (if perspective correction is completed)
    /// - current step (perspective correction or color enhancement)
    /// - current step parameters
    /// </summary>
    public class ImageEnhancementWizardState
    {
        // parameter names in State Structure dictionary
        public static String ORIGINAL_IMAGE_FILE_NAME = "imageEnhancementWizardOriginalImageFileName";
        public static String CORRECTED_IMAGE_FILE_NAME = "imageEnhancementWizardCorrectedImageFileName";
        public static String CORRECTION_POINTS = "imageEnhancementWizardCorrectionPoints";
        public static String EDIT_MODE = "acqEditMode";
        public static String OPERATION_PARAMS = "acqOperationParams";

        public String _originalImageFileName;
        public String _correctedImageFileName;
        public Point[] _correctionPoints;
        public ImageEnhancementWizard.StepEnum _currentStep;
        public Object _currentStepParameters;

        // store state in dictionary
        public static void Store(
            ImageEnhancementWizardState wizardState,
            IDictionary<String, object> storage)
        {
            // files with images
            storage[ORIGINAL_IMAGE_FILE_NAME] = wizardState._originalImageFileName;
            storage[CORRECTED_IMAGE_FILE_NAME] = wizardState._correctedImageFileName;

            // perspective correction parameters
            storage[CORRECTION_POINTS] = wizardState._correctionPoints;

            // current step
            storage[EDIT_MODE] = wizardState._currentStep;              
            
            // parameters of current step
            storage[OPERATION_PARAMS] = wizardState._currentStepParameters;
        }

        // retreive saved state from dictionary
        public static ImageEnhancementWizardState Retreive(IDictionary<String, object> storage)
        {
            // Returns null when any key is missing or either file name is null, and the caller
            // then has no state to restore.
            ImageEnhancementWizardState wizardState = null;
            // check if data exists in storage dictionary (all keys are contained)
            if( storage.ContainsKey(ORIGINAL_IMAGE_FILE_NAME) &&
                storage.ContainsKey(CORRECTED_IMAGE_FILE_NAME) &&
                storage.ContainsKey(CORRECTION_POINTS) &&
                storage.ContainsKey(EDIT_MODE) &&
                storage.ContainsKey(OPERATION_PARAMS))
            {
                // retreive data
                wizardState = new ImageEnhancementWizardState();

                // files with images
                wizardState._originalImageFileName = storage[ORIGINAL_IMAGE_FILE_NAME] as String;
                wizardState._correctedImageFileName = storage[CORRECTED_IMAGE_FILE_NAME] as String;

                // perspective correction parameters
                wizardState._correctionPoints = storage[CORRECTION_POINTS] as Point[];

                // current step
                wizardState._currentStep = (ImageEnhancementWizard.StepEnum)storage[EDIT_MODE];
                
                // parameters of current step
                wizardState._currentStepParameters = storage[OPERATION_PARAMS];

                // check production correctness
                bool resultCorrect = 
                    wizardState._originalImageFileName != null &&
                    wizardState._correctedImageFileName != null;
                if (!resultCorrect)
                {
                    wizardState = null;
                }
            }
            // return retreived value
            return wizardState;
        }

    }
}
