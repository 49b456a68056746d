/*
 * Loads audio clips from files under a config folder without blocking. LoadAudio gives the caller
 * the fallback clip at once, then resolves the configured path to an existing file with a
 * supported extension. It then starts LoadAudioAsync, which reads the file through UnityWebRequest
 * and calls setClip a second time only when a clip is decoded. Failures are logged with the field
 * name and leave the fallback in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace NewFirearms {
    public static class AudioLoader {
		/// <summary>
		/// Keys are compared ignoring case, so '.WAV' and '.wav' both resolve. The key set limits
		/// which explicit extensions ResolveAudioPath accepts.
		/// </summary>
		private static readonly Dictionary<string, AudioType> audioTypes = new Dictionary<string, AudioType>(StringComparer.OrdinalIgnoreCase) {
			[".aif"] = AudioType.AIFF,
			[".aiff"] = AudioType.AIFF,
			[".it"] = AudioType.IT,
			[".mod"] = AudioType.MOD,
			[".mp3"] = AudioType.MPEG,
			[".ogg"] = AudioType.OGGVORBIS,
			[".s3m"] = AudioType.S3M,
			[".wav"] = AudioType.WAV,
			[".xm"] = AudioType.XM,
		};

		/// <summary>
		/// Probe order for a path with no extension: for 'shots/fire', the first of
		/// 'shots/fire.wav', 'shots/fire.ogg' and so on that exists wins. Every entry is also a key
		/// of audioTypes, which the lookup in LoadAudioAsync relies on.
		/// </summary>
		private static readonly string[] extensionlessAudioExtensions = {
			".wav",
			".ogg",
			".mp3",
			".aiff",
			".aif",
			".mod",
			".it",
			".s3m",
			".xm",
		};

		public static void LoadAudio(string folder, string relativePath, Action<AudioClip> setClip, AudioClip fallback) {
			LoadAudio(folder, relativePath, setClip, fallback, "audio");
		}

		public static void LoadAudio(string folder, string relativePath, Action<AudioClip> setClip, AudioClip fallback, string fieldName) {
			// Set before any check, so the caller holds the fallback even when the path is blank,
			// missing or later fails to load.
			setClip(fallback);
			if (string.IsNullOrWhiteSpace(relativePath)) return;

			string configuredPath = Path.Combine(folder, relativePath);
			string audioPath = ResolveAudioPath(configuredPath);
			if (audioPath == null) {
				UnityEngine.Debug.LogError($"[NewFirearms] {fieldName}: Audio file '{configuredPath}' doesn't exist or has an unsupported extension.");
				return;
			}

			LoadAudioAsync(audioPath, setClip, fieldName);
		}

		private static string ResolveAudioPath(string path) {
			string extension = Path.GetExtension(path);
			if (!string.IsNullOrEmpty(extension)) return audioTypes.ContainsKey(extension) && File.Exists(path) ? path : null;

			foreach (string candidateExtension in extensionlessAudioExtensions) {
				string candidate = path + candidateExtension;
				if (File.Exists(candidate)) return candidate;
			}

			return null;
		}

		private static async void LoadAudioAsync(string path, Action<AudioClip> setClip, string fieldName) {
			try {
				string extension = Path.GetExtension(path);
				AudioType audioType = audioTypes[extension];
				// Converted to an absolute file URI because UnityWebRequest takes a URI rather
				// than a file path.
				string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
				using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType)) {
					UnityWebRequestAsyncOperation operation = request.SendWebRequest();
					TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
					// Bridges the operation's completed event to a Task so the method can await
					// the request.
					operation.completed += _ => completion.TrySetResult(true);
					await completion.Task;

					if (request.result != UnityWebRequest.Result.Success) {
						UnityEngine.Debug.LogError($"[NewFirearms] {fieldName}: Failed to load audio '{path}': {request.error}");
						return;
					}

					AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
					if (clip == null) {
						UnityEngine.Debug.LogError($"[NewFirearms] {fieldName}: Audio file '{path}' returned no clip.");
						return;
					}

					setClip(clip);
				}
			} catch (Exception exception) {
				UnityEngine.Debug.LogError($"[NewFirearms] {fieldName}: Exception loading audio '{path}': {exception}");
			}
		}
	}
}
