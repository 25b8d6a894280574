// The older name of ARModelEditor, still used by ARModelsController and ModelsScreenController: one type, two names.
global using ARAssetEditor = Sydenor.Backend.AR.Object.ARModelEditor;
