/*
 * Exercises TaltatroFile against a running cloud: uploading, downloading, updating and deleting
 * files, and checking the local cache copy and the cache manager's record. Each test builds
 * content with Bytes and saves it. It then calls ForgetContent, and sometimes deletes the file at
 * CachedPath, so the next read must come from the cache or the server rather than from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FenriRix;
using Xunit;

public class FileTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so this start and anonymous login run before
	/// every test.
	/// </summary>
	public FileTests()
	{
		Cloud.Start();
		UnityMain.Sync(() => TaltatroUser.loginWithAnonymous(new TaltatroError()));
	}

	/// <summary>
	/// A seeded Random makes each test's content repeatable, so a downloaded copy can be compared
	/// with the array that was saved.
	/// </summary>
	static byte[] Bytes(int size, int seed)
	{
		byte[] data = new byte[size];
		new Random(seed).NextBytes(data);
		return data;
	}

	/// <summary>
	/// Rebuilds the cache path from the file's name, MD5, ObjectId and LocalStorage flag, so it is
	/// only meaningful after save has set ObjectId and MD5.
	/// </summary>
	static string CachedPath(TaltatroFile file)
	{
		return TaltatroFile.generateCachedFileName(file.Name, file.MD5, file.ObjectId, file.LocalStorage);
	}

	/// <summary>
	/// Replaces the private mWeaklyData field through reflection so the in-memory content is gone
	/// and the next get has to read the cache or download; renaming that field breaks every test
	/// that calls this.
	/// </summary>
	static void ForgetContent(TaltatroFile file)
	{
		typeof(TaltatroFile).GetField("mWeaklyData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(file, new WeakReference(null));
	}

	[Fact]
	public void AFileIsUploadedLinkedDownloadedAgainUpdatedAndDeleted()
	{
		byte[] data = Bytes(5000, 1);
		data[4999] = 0x0D;
		TaltatroFile file = new TaltatroFile("chips.bin", data);
		List<int> progress = new List<int>();
		bool saved = false;
		// The first callback reports the result and the second each upload position; the next
		// assert expects saved to be set once RunCoroutine returns.
		UnityMain.RunCoroutine(file.saveCoroutine((ok, error) => saved = ok, (position, size) => progress.Add(position)));
		Assert.True(saved);
		// Waits until the last reported position is 5000, the full length, so progress runs to the
		// end of the upload.
		UnityMain.OnMain(() => { }, () => progress.Count > 0 && progress.Last() == 5000);
		// 32 characters is the hex form of a 16-byte MD5 digest.
		Assert.Equal(32, file.MD5.Length);
		Assert.False(string.IsNullOrEmpty(file.Fid));
		Assert.True(file.hasUrl());
		string url = file.getUrl();
		Assert.StartsWith(Cloud.Url + "/droifu/v2/cdn/", url);
		// Queries the _File table for this ObjectId and expects exactly one record.
		Assert.Single(Cloud.Call("GET", "/taltatro/objects/v2/_File?where=" + Uri.EscapeDataString("{\"_Id\":{\"$eq\":\"" + file.ObjectId + "\"}}"))["Result"].AsArray());

		// With both the cache file and the memory copy gone, getCoroutine has to download, and the
		// check that follows shows the download writes the cache file again.
		File.Delete(CachedPath(file));
		ForgetContent(file);
		byte[] back = null;
		UnityMain.RunCoroutine(file.getCoroutine((bytes, error) => back = bytes));
		Assert.Equal(data, back);
		Assert.True(File.Exists(CachedPath(file)));

		byte[] other = Bytes(3000, 2);
		Assert.True(UnityMain.Sync(() => file.update(other)).isOk());
		// The same clearing after update shows the server now returns the 3000-byte content, not
		// the first upload.
		File.Delete(CachedPath(file));
		ForgetContent(file);
		TaltatroError error = new TaltatroError();
		Assert.Equal(other, UnityMain.Sync(() => file.get(error)));

		bool deleted = false;
		UnityMain.OnMain(() => file.deleteInBackground((ok, e) => deleted = ok), () => deleted);
		// After deletion, the file endpoint for this ObjectId must answer with code 1030304
		// instead of the file.
		Assert.Equal(1030304, Cloud.Call("GET", "/droifu/v2/file/" + file.ObjectId)["Code"].GetValue<int>());
	}

	[Fact]
	public void AFileMadeFromAStreamIsSavedAndReadFromItsCachedCopy()
	{
		string path = Path.Combine(UnityMain.DataPath, "deck.txt");
		File.WriteAllText(path, "52 cards");
		TaltatroFile file;
		// The name is taken from the stream's file, and the stream is disposed before save runs,
		// so save works from what the constructor read.
		using (FileStream stream = File.OpenRead(path))
			file = new TaltatroFile(stream);
		Assert.Equal("deck.txt", file.Name);
		Assert.True(UnityMain.Sync(() => file.save()).isOk());
		// Only the memory copy is dropped; the cache file stays, so get reads it back.
		ForgetContent(file);
		TaltatroError error = new TaltatroError();
		Assert.Equal("52 cards", Encoding.UTF8.GetString(UnityMain.Sync(() => file.get(error))));
		Assert.True(error.isOk());

		File.WriteAllText(path, "53 cards");
		bool updated = false;
		// The using block disposes the stream when RunCoroutine returns, so the update must have
		// read it by then; the name stays deck.txt.
		using (FileStream stream = File.OpenRead(path))
			UnityMain.RunCoroutine(file.updateCoroutine(stream, (ok, e) => updated = ok));
		Assert.True(updated);
		Assert.Equal("deck.txt", file.Name);
	}

	[Fact]
	public void ALocalFileKeepsItsContentInTheCacheOnly()
	{
		// With LocalStorage set, save keeps the content in the cache and the file gets no Fid.
		TaltatroFile file = new TaltatroFile(Bytes(100, 3)) { LocalStorage = true };
		Assert.True(UnityMain.Sync(() => file.save()).isOk());
		Assert.Null(file.Fid);
		bool isLocal = false;
		// For a local file, getUrl returns the cache path and sets isLocal instead of giving a
		// server URL.
		Assert.Equal(CachedPath(file), file.getUrl(ref isLocal, null));
		Assert.True(isLocal);
		// Both the local and the non-local cache names are deleted so no copy remains, and get
		// fails with READ_CACHE_FILE_FAILED instead of downloading.
		File.Delete(CachedPath(file));
		File.Delete(TaltatroFile.generateCachedFileName(file.Name, file.MD5, file.ObjectId, false));
		ForgetContent(file);
		TaltatroError error = new TaltatroError();
		Assert.Null(UnityMain.Sync(() => file.get(error)));
		Assert.Equal(TaltatroError.READ_CACHE_FILE_FAILED, error.Code);
	}

	[Fact]
	public void EmptyContentIsRefusedAndAWrongMd5IsAnError()
	{
		TaltatroFile file = new TaltatroFile(Bytes(200, 4));
		Assert.True(UnityMain.Sync(() => file.save()).isOk());
		// Updating with an empty array is refused with this message.
		Assert.Equal("File size is zero.", UnityMain.Sync(() => file.update(new byte[0])).AppendedMessage);
		// Sets MD5 through reflection to a 32-character value the content does not match, so the
		// check after reading reports ERROR with "MD5 doesn't match".
		typeof(TaltatroFile).GetProperty("MD5").SetValue(file, new string('0', 32));
		ForgetContent(file);
		TaltatroError error = new TaltatroError();
		UnityMain.Sync(() => file.get(error));
		Assert.Equal(TaltatroError.ERROR, error.Code);
		Assert.Equal("MD5 doesn't match", error.AppendedMessage);
	}

	[Fact]
	public void TheFileCacheManagerKeepsItsRecordAndRemovesCopiesPastFourteenDays()
	{
		TaltatroFile file = new TaltatroFile(Bytes(64, 5));
		Assert.True(UnityMain.Sync(() => file.save()).isOk());
		string record = Path.Combine(UnityMain.DataPath, "files", "fcm.dat");
		// The record is polled for up to 5000 ms, as it can be written after save returns, and it
		// must mention this file's MD5.
		Assert.True(System.Threading.SpinWait.SpinUntil(() => File.Exists(record) && File.ReadAllText(record).Contains(file.MD5), 5000));

		TaltatroFileCacheManager manager = TaltatroFileCacheManager.sharedInstance();
		// Entries in the private mHashMap are keyed by ObjectId, a hyphen and MD5.
		Dictionary<string, FCMItemData> items = (Dictionary<string, FCMItemData>)typeof(TaltatroFileCacheManager).GetField("mHashMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
		// Moving lastAccess 15 days back puts the entry past the limit the test name gives, so the
		// private checkCacheData must delete the cache file and drop the entry.
		items[file.ObjectId + "-" + file.MD5].lastAccess = DateTime.UtcNow.AddDays(-15);
		typeof(TaltatroFileCacheManager).GetMethod("checkCacheData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
		Assert.False(File.Exists(CachedPath(file)));
		Assert.False(items.ContainsKey(file.ObjectId + "-" + file.MD5));
	}
}
