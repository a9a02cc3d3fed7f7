using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AdamMil.Utilities;

namespace pad
{

/// <summary>
/// Encrypts or decrypts files in place with AES, optionally ciphering their names. Exit codes are 0
/// for success, 1 for failure and 2 for bad arguments.
/// </summary>
static class Program
{
  static int Main(string[] args)
  {
    if(!ParseArguments(args)) // parse the command-line arguments
    {
      ShowHelp(false);
      return 2;
    }
    if(command == Command.Invalid) return 0; // if the arguments requested to just show help, exit
    try
    {
      EnsureKey(); // read the password if requested, and create, mix or scramble the key as needed

      if(command == Command.GenerateKey)
      {
        Console.WriteLine("Saving key.");
        using(FileStream file = new FileStream(keyFileName, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          // Sets the file to exactly KeySize bytes, replacing any longer previous content.
          file.SetLength(KeySize);
          file.Write(key, 0, key.Length);
        }
      }
      else
      {
        if(key.Length == 0) // this shouldn't happen unless the password is empty and the key file is empty
        {
          Console.WriteLine("WARN: The key is zero bytes long. No data would be altered.");
        }
        else if(!CipherFiles()) return 1;
      }
      return 0;
    }
    catch(Exception ex)
    {
      Console.WriteLine("ERROR: An error occurred. " + ex.Message);
      return 1;
    }
  }

  // this actually does the encrypting/decrypting
  static bool CipherFiles()
  {
    Console.WriteLine(command == Command.Encrypt ? "Encrypting files..." : "Decrypting files...");

    HashSet<string> fileSet = new HashSet<string>(); // used to ensure that we never encrypt or decrypt the same file twice
    Dictionary<string, string> filesToRename = null, directoriesToRename = null; // if -n is specified, this stores the files and directories that need renaming
    if(rename) // if we're encrypting/decrypting names...
    {
      filesToRename = new Dictionary<string, string>(); // initialize the dictionary of file rename operations
      if(recursive) directoriesToRename = new Dictionary<string, string>(); // if we're encrypting/decrypting recursively, initialize a dictionary of directory rename operations
    }
    byte[] buffer  = new byte[256 * 1024]; // initialize a copy buffer
    bool foundFiles = false, failed = false; // whether we found any files, and whether any operations have failed

    // create the cipher
    Aes aes = Aes.Create();
    aes.Key     = key;
    // The code pads the last block itself and uses only TransformBlock, so library padding would
    // corrupt the format.
    aes.Padding = PaddingMode.None;

    // handle each file specification in turn
    foreach(string fileSpec in fileSpecs)
    {
      // find the directory and files referenced by this file spec
      string directory;
      string[] paths = GetFilePaths(fileSpec, out directory);
      if(paths == null) // if the directory contained a wildcard or something else bad happened
      {
        failed = true;
        continue;
      }
      // A null value marks the directory given by the spec. Because it is inserted before any file
      // is seen, the ContainsKey test below never assigns it a new name, and
      // RenameFilesAndDirectories skips it.
      if(directoriesToRename != null && directory != null) directoriesToRename[directory] = null; // the directory named by the spec keeps its name

      // for each file referenced by this file spec...
      foreach(string originalPath in paths)
      {
        string path = PathUtility.NormalizePath(originalPath);
        if(!fileSet.Add(path)) continue; // if we've already encountered this path (i.e. another file spec also specified this file), we must skip it because doing it twice would undo the first iteration
        string fileName = Path.GetFileName(originalPath);

        Console.Write(originalPath);
        if(!File.Exists(originalPath)) // if the file doesn't exist...
        {
          Console.WriteLine(" Failed! File does not exist.");
          failed = true;
          continue;
        }

        Console.Write("...");
        foundFiles = true; // note that we found at least one file
        try
        {
          // process the file contents
          ICryptoTransform transform = CipherFile(originalPath, aes, buffer);
          // The reason was already printed inside CipherFile.
          if(transform == null) failed = true; // if the file couldn't be processed, note that we've failed
          else
          {
            if(rename) // if -n is in effect, encrypt/decrypt the file name(s)
            {
              string newName = CipherFileName(fileName, transform, preserveExtensions); // encrypt or decrypt the file name with the transform initialized while processing the file contents
              // fileSet already rejects duplicate paths, so this Add never sees the same key
              // twice.
              if(newName != null) filesToRename.Add(path, newName); // schedule the file for renaming if the file name was valid
              if(recursive && directory != null)
              {
                string directoryPath = Path.GetDirectoryName(path);
                if(!directoriesToRename.ContainsKey(directoryPath)) // if we haven't already encrypted/decrypted the name of this directory path (as another file may have asked us to rename the same path, since we may not be iterating over files in the deepest directories)...
                {
                  // The key is the normalized parent path, but the name to cipher is taken from
                  // the original path's parent. A new name is computed only once per directory.
                  directoriesToRename[directoryPath] = CipherDirectoryName(Path.GetFileName(Path.GetDirectoryName(originalPath)), aes); // encrypt/decrypt the directory name of the file and schedule it to be renamed
                }
              }
            }

            transform.Dispose();
            Console.WriteLine(" OK.");
          }
        }
        catch(Exception ex)
        {
          Console.WriteLine(" Failed! " + ex.Message);
          failed = true;
        }
      }
    }

    // && binds tighter than ||. directoriesToRename is null unless recursive, which the recursive
    // test guards.
    if(rename && (filesToRename.Count != 0 || recursive && directoriesToRename.Count != 0)) // if there are operations pending to rename files or directories...
    {
      RenameFilesAndDirectories(filesToRename, directoriesToRename, ref failed); // rename the files and directories
    }

    if(!foundFiles) Console.WriteLine("WARN: No files found.");
    return !failed;
  }

  /// <summary>If <paramref name="name"/> is encrypted, its decrypted form is returned. Otherwise an encrypted
  /// form is returned. <paramref name="aes"/> is used to perform the operation.
  /// </summary>
  static string CipherDirectoryName(string name, Aes aes)
  {
    if(command == Command.Encrypt)
    {
      // encrypt the file name with AES in CBC mode, and to vary the resulting name, prepend 2 random bytes in the IV
      byte[] iv = new byte[BlockSize], randomBytes = new byte[2];
      rng.GetBytes(randomBytes);
      iv[0] = randomBytes[0];
      iv[1] = randomBytes[1];
      using(ICryptoTransform transform = aes.CreateEncryptor(key, iv))
      {
        name = CipherFileName(name, transform, false);
        return name == null ? null :
            randomBytes[0].ToHex() + randomBytes[1].ToHex() + name;
      }
    }
    else
    {
      // Minus binds tighter than &, so this tests (Length - 4) & 31. Each 16-byte block takes 32
      // hex chars after the 4-char prefix, e.g. a 5-byte name gives 4 + 32 = 36 chars.
      if((name.Length - 4 & 31) != 0) return null; // all encrypted data must be a multiple of 16 bytes, which must be two hex chars each, plus the random IV bytes make it 4
      byte[] randomBytes; // get the random bytes
      if(!BinaryUtility.TryParseHex(name.Substring(0, 4), false, out randomBytes)) return null;

      byte[] iv = new byte[BlockSize]; // use them to reconstruct the IV
      iv[0] = randomBytes[0];
      iv[1] = randomBytes[1];
      using(ICryptoTransform transform = aes.CreateDecryptor(key, iv))
      {
        return CipherFileName(name.Substring(4), transform, false); // decrypt
      }
    }
  }

  /// <summary>If <paramref name="name"/> is encrypted, its decrypted form is returned. Otherwise an encrypted
  /// form is returned. <paramref name="transform"/> is used to perform the operation.
  /// </summary>
  static string CipherFileName(string name, ICryptoTransform transform, bool preserveExtensions)
  {
    string originalExtension = null;
    if(preserveExtensions)
    {
      originalExtension = Path.GetExtension(name); // extract the extension
      // Path.GetExtension returns an empty string when there is none, so appending
      // originalExtension later adds nothing in that case.
      if(originalExtension.Length != 0) name = Path.GetFileNameWithoutExtension(name);
    }

    if(command == Command.Encrypt) // encrypt it
    {
      // convert the file name to bytes using UTF-8
      int bytesCount = Encoding.UTF8.GetByteCount(name);
      // pad the buffer to 16 bytes because the cipher works with blocks
      int paddedBytesCount = (bytesCount + 15) & ~15;
      byte[] bytes = new byte[paddedBytesCount], encryptedBytes = new byte[paddedBytesCount];
      Encoding.UTF8.GetBytes(name, 0, name.Length, bytes, 0);

      // perform encryption
      transform.TransformBlock(bytes, 0, bytes.Length, encryptedBytes, 0);
      return encryptedBytes.ToHex() + originalExtension;
    }
    else // decrypt it
    {
      byte[] encryptedBytes;
      // Only names of whole 32-hex-char blocks can be ciphertext. Anything else, or a decrypted
      // result holding invalid file name characters, returns null, and the file keeps its name.
      if((name.Length & 31) == 0 && BinaryUtility.TryParseHex(name, false, out encryptedBytes))
      {
        byte[] decryptedBytes = new byte[encryptedBytes.Length];
        transform.TransformBlock(encryptedBytes, 0, encryptedBytes.Length, decryptedBytes, 0);
        // the resulting bytes are UTF-8 strings, padded to 16 bytes with zeros
        int j = decryptedBytes.Length;
        while(j > 0 && decryptedBytes[j-1] == 0) j--;
        if(j > 0)
        {
          name = Encoding.UTF8.GetString(decryptedBytes, 0, j);
          if(name.IndexOfAny(invalidNameChars) == -1)
          {
            return name + originalExtension;
          }
        }
      }
    }

    return null;
  }

  /// <summary>Encrypts or decrypts the specified file and returns an <see cref="ICryptoTransform"/>, which must be
  /// disposed, which can be used to encrypt or decrypt the file name. If -n is in use, it can be useful to pass the
  /// transform to <see cref="CipherFileName"/> to encrypt or decrypt the file name, guaranteeing that the file name
  /// and contents will be converted with the same keys.
  /// </summary>
  static ICryptoTransform CipherFile(string filePath, Aes aes, byte[] buffer)
  {
    ICryptoTransform transform; // the encryptor or decryptor that we will use to process the file contents

    using(FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
    {
      // first determine the file size and set up the processing to be performed (encrypt or decrypt)
      long originalSize, dataSize; // the original file size and the size of the data to be encrypted or decrypted
      if(command == Command.Encrypt) // if we're encrypting...
      {
        // A fresh IV is generated for each file and read back from aes.IV when the footer is
        // written, so nothing may regenerate it between here and there.
        aes.GenerateIV(); // generate a random IV (stored into aes.IV)
        transform = aes.CreateEncryptor(); // create an encryptor
        originalSize = dataSize = file.Length; // the file size doesn't change when encrypting
      }
      else // otherwise we're decrypting...
      {
        byte[] iv = null;
        originalSize = dataSize = 0;
        if(file.Length >= FooterSize)
        {
          file.Seek(-FooterSize, SeekOrigin.End);
          originalSize = ReadInt64(file);
          dataSize     = file.Length - FooterSize;
          // The ciphertext must be whole 16-byte blocks, and the original length must lie within
          // 15 bytes below it. For example, a 100-byte original leaves 112 bytes of data before
          // the footer.
          if((dataSize & 15) == 0 && originalSize <= dataSize && originalSize >= dataSize - 15) // quick checks to make sure it resembles a properly formatted file
          {
            iv = Read(file, BlockSize, true);
            byte[] verification   = Read(file, SaltSize, true);
            byte[] correctHash    = Read(file, HashSize, true);
            using(SHA1 hash = SHA1.Create()) // check the hash
            {
              // The hash covers key, IV and verification bytes, so a wrong key gives a mismatch.
              // The file is then left untouched and treated as not encrypted.
              hash.TransformBlock(key, 0, key.Length, null, 0);
              hash.TransformBlock(iv, 0, iv.Length, null, 0);
              hash.TransformFinalBlock(verification, 0, verification.Length);
              if(!BinaryUtility.AreEqual(correctHash, hash.Hash)) iv = null;
            }
          }
        }
        if(iv == null) // if we didn't find a file IV...
        {
          Console.WriteLine(" Failed! Password is wrong or file is not encrypted.");
          return null;
        }
        transform = aes.CreateDecryptor(key, iv); // create a decryptor
        // The seek to the footer moved the position, and the processing loop starts from
        // file.Position, so it must be rewound to the data.
        file.Position = 0;
      }

      // process the data in the file
      long inPosition = file.Position;
      while(inPosition < dataSize) // while we haven't read all the data...
      {
        // The first half of the buffer holds input and the second half output. Each half is 128
        // KiB, a multiple of 16, so every full chunk is block-aligned as TransformBlock requires
        // with PaddingMode.None.
        int offset = 0, bufferHalf = buffer.Length / 2;
        int toRead = (int)Math.Min(bufferHalf, dataSize - inPosition);
        do
        {
          // On the last short chunk, toRead-offset reaches zero and Read returns 0. That is how
          // the final chunk enters the padding branch even before the true end of file.
          int read = file.Read(buffer, offset, toRead-offset);
          if(read == 0) // if the end of the file has been reached...
          {
            if(command == Command.Encrypt) // if we're encrypting...
            {
              // pad the block size out to a multiple of the AES block size
              int paddingNeeded = (16 - (offset & 15)) & 15;
              Array.Clear(buffer, offset, paddingNeeded);
              offset += paddingNeeded;
            }
            break;
          }
          offset += read; // advance past the bytes we've read
        } while(offset < bufferHalf);

        transform.TransformBlock(buffer, 0, offset, buffer, bufferHalf);

        // move back to where the data was read and write the processed data over it
        file.Position = inPosition;
        // Output overwrites the input in place. On encryption the padded last block can extend the
        // file by up to 15 bytes, and the footer is written right after it.
        file.Write(buffer, bufferHalf, offset);

        inPosition += offset; // advance past the input
      }

      // now, if we're encrypting, add the footer to the end of the file
      if(command == Command.Encrypt)
      {
        byte[] verification = new byte[SaltSize];
        rng.GetBytes(verification);
        Write(file, originalSize);
        file.Write(aes.IV, 0, BlockSize);
        file.Write(verification, 0, SaltSize);
        using(SHA1 hash = SHA1.Create())
        {
          hash.TransformBlock(key, 0, key.Length, null, 0);
          hash.TransformBlock(aes.IV, 0, BlockSize, null, 0);
          hash.TransformFinalBlock(verification, 0, SaltSize);
          file.Write(hash.Hash, 0, HashSize);
        }
      }
      else // otherwise truncate the encrypted file to its original size
      {
        // Truncating to the stored length drops both the block padding and the footer.
        file.SetLength(originalSize);
      }
    }

    // The returned transform still holds the CBC chaining state left by the file contents, so a
    // name encrypted with it depends on this file's IV and data. Decryption reproduces the same
    // state only if the name is processed after the whole content, with the same transform.
    return transform;
  }

  /// <summary>Ensures that either <see cref="key"/> or <see cref="pwd"/> is initialized if one was not provided,
  /// reads and mixes them if both were provided, and scrambles the key if needed.
  /// </summary>
  static void EnsureKey()
  {
    if(readPassword) // if we're reading the password from the console...
    {
      while(true)
      {
        Console.Write("Enter password: ");
        string pass = ReadPassword();
        Console.Write("Enter password again: ");
        if(string.Equals(pass, ReadPassword(), StringComparison.Ordinal))
        {
          pwd = Encoding.UTF8.GetBytes(pass); // convert the password to a byte array
          break;
        }
        Console.WriteLine("Passwords do not match.");
      }
    }

    // This is decided before a missing key is created below, so a password alone produces a key
    // but is never mixed into it. An empty password never mixes.
    bool mixing = key != null && pwd != null && pwd.Length != 0; // if we have both a real key and a password, we'll want to mix them
    bool randomPrescrambled = false;
    if(key == null) // if there's no key...
    {
      key = new byte[KeySize]; // create one
      if(pwd == null) // if there's no password (and therefore no key file)...
      {
        Console.WriteLine("Generating a random key.");
        rng.GetBytes(key); // generate a random key
        randomPrescrambled = true;
      }
      else
      {
        Console.WriteLine("Generating a password-based key.");
        ExpandPassword(pwd, key);
      }
    }

    if(mixing)
    {
      Console.WriteLine("Mixing key with password.");
      if(!scramble) // if we're not scrambling, the mix won't be as secure, so we'll do a little extra work to make it harder to reverse engineer
      {
        if(pwd.Length != KeySize) // to protect this further, expand the password to 32 bytes
        {
          byte[] newPwd = new byte[KeySize];
          ExpandPassword(pwd, newPwd);
          pwd = newPwd;
        }
        Scramble(pwd, ScrambleIterations, false); // and scramble it
      }

      // leaking even a very small amount of information about the password can weaken the key, so to
      // mix them, it's important to use a linear operation such as XOR. this way the attacker must find
      // which combination of key and pwd produce the ultimate key, but there are many such combinations,
      // so finding one does not lend any significant information about the password itself. that said,
      // after scrambling two permutations are combined, and finding one combination of them may reveal
      // info about the password. thus we hardly scramble the key itself when mixing it with a password
      SimpleXorBytes(key, pwd);
    }
    pwd = null; // ensure that the password character array is destroyed

    if(scramble) // if the key needs to be scrambled, do so
    {
      // Only a random key may use a random initial state. Password-based keys must scramble from
      // the fixed state so that the same password regenerates the same key.
      Scramble(key, ScrambleIterations, randomPrescrambled); // if we already used a random key, we could add to that randomness by using another random value for the initial state
    }
  }

  /// <summary>Expands a password into a full-sized key.</summary>
  static void ExpandPassword(byte[] pwd, byte[] initialKey)
  {
    if(pwd.Length > KeySize) // if it exceeds the key size...
    {
      // you might think that this will reduce the randomness of the password to 32 bytes, but it won't be reduced
      // unless the password is over 32 bytes long when UTF-8 encoded, which it probably won't be
      using(SHA256 hash = SHA256.Create()) Array.Copy(hash.ComputeHash(pwd), initialKey, KeySize);
    }
    else if(pwd.Length != 0) // if we have a password...
    {
      // Repeats the password to fill the key. For example, a 10-byte password is copied at 0, 10,
      // 20 and 30, with only 2 bytes at 30. An empty password leaves initialKey unchanged.
      for(int i=0; i<initialKey.Length; i += pwd.Length) // expand it out to the key size
      {
        Array.Copy(pwd, 0, initialKey, i, Math.Min(pwd.Length, initialKey.Length-i));
      }
    }
  }

  /// <summary>Returns the files referenced by the given file specification. If the file specification specifies a
  /// name and not a wildcard, the returned array has one element that holds the path. If it
  /// specifies a wildcard, it can have an arbitrary number of elements.
  /// </summary>
  /// <param name="fileSpec">The file specification to parse.</param>
  /// <param name="directory">If recursive searching and renaming is in use, <paramref name="directory"/> will be
  /// set to the input directory portion of <paramref name="fileSpec"/>. This is used to encrypt and decrypt
  /// directory names when renaming.
  /// </param>
  static string[] GetFilePaths(string fileSpec, out string directory)
  {
    directory = null;
    string[] paths;
    if(fileSpec.Contains('*') || fileSpec.Contains('?')) // if the file spec uses wildcards...
    {
      directory = Path.GetDirectoryName(fileSpec); // get the directory portion
      if(string.IsNullOrEmpty(directory)) directory = Environment.CurrentDirectory; // if it's not there, use the current directory
      else if(directory.Contains('*') || directory.Contains('?')) // otherwise if it contains wildcards...
      {
        Console.WriteLine("ERROR: File spec " + fileSpec + " contains a wildcard in a directory name.");
        return null;
      }

      paths = PathUtility.GetFiles(directory, Path.GetFileName(fileSpec), recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
      // Normalized so it matches the keys built from Path.GetDirectoryName of normalized file
      // paths.
      if(rename && recursive) directory = PathUtility.NormalizePath(directory);
    }
    else if(recursive && Directory.Exists(fileSpec)) // otherwise if it's a directory and recursive searching is enabled...
    {
      paths = Directory.GetFiles(fileSpec, "*", SearchOption.AllDirectories); // get all the files in the directory recursively
      if(rename) directory = PathUtility.NormalizePath(fileSpec); // normalize the directory because we use the path as a dictionary key
    }
    else // otherwise it's probably just a single file
    {
      paths = new[] { fileSpec }; // assume a single file path
    }

    return paths;
  }

  static bool ParseArguments(string[] args)
  {
    string passwordOption = null; // stores the password option (-p or -pf), if one was given
    int i = 0; // the index of the next argument to parse

    bool failed = false, forceHelp = false;
    if(args.Length == 0) // must have at least a command...
    {
      failed = true;
      goto exit;
    }

    // try to determine the command
    switch(args[0].ToLowerInvariant())
    {
      case "dec": command = Command.Decrypt; i = 1; break;
      case "enc": command = Command.Encrypt; i = 1; break;
      case "gen": command = Command.GenerateKey; i = 1; break;
      default: break;
    }

    // parse the rest of the arguments
    while(i < args.Length)
    {
      string option = args[i];

      // all options must start with - or /
      if(option.Length == 0 || option[0] != '-' && option[0] != '/') break;
      i++;

      // now handle the known options
      switch(option.Substring(1).ToLowerInvariant()) // cut off the - or /
      {
        case "e": // preserve extensions when renaming
          preserveExtensions = true;
          break;

        case "k": // key file
          if(command == Command.GenerateKey)
          {
            failed = true;
            Console.WriteLine("ERROR: -k cannot be used when generating a key.");
          }
          else if(key != null)
          {
            failed = true;
            Console.WriteLine("ERROR: Only one key can be specified.");
          }
          else if(!ReadKey(args, ref i, out key))
          {
            failed = true;
          }
          else if(key.Length != KeySize) // if it's the wrong size, report it as an error (even if it's less, to avoid confusing a partial key for a password)
          {
            failed = true;
            Console.WriteLine("ERROR: The given file is not a valid key.");
          }
          // An explicit key file turns scrambling off, so it is used as read unless mixing
          // scrambles the password instead.
          scramble = false; // if we select an existing key file, we usually want to use it as-is without scrambling it. allow the user to override with -s
          break;

        case "n": // rename filenames
          if(command == Command.GenerateKey)
          {
            failed = true;
            Console.WriteLine("ERROR: -n cannot be used when generating a key.");
          }
          rename = true;
          break;

        case "p": // use password
          if(passwordOption != null)
          {
            failed = true;
            Console.WriteLine("ERROR: " + option + " cannot be used with " + passwordOption + ".");
          }
          passwordOption = option;
          readPassword = true;
          break;

        case "pf": // password file
          if(pwd != null)
          {
            failed = true;
            Console.WriteLine("ERROR: Only one password can be specified.");
          }
          else if(passwordOption != null)
          {
            failed = true;
            Console.WriteLine("ERROR: " + option + " cannot be used with " + passwordOption + ".");
          }
          else if(!ReadPasswordFile(args, ref i, out pwd))
          {
            failed = true;
          }
          passwordOption = option;
          break;

        case "r": // recursive
          if(command == Command.GenerateKey)
          {
            failed = true;
            Console.WriteLine("ERROR: -r cannot be used when generating a key.");
          }
          recursive = true;
          break;

        case "help": case "?": case "-help":
          forceHelp = true;
          break;

        default:
          Console.WriteLine("ERROR: Invalid command: " + option);
          failed = true;
          break;
      }
    }

    exit: // final processing
    if(preserveExtensions && !rename)
    {
      failed = true;
      Console.WriteLine("ERROR: -e cannot be used without -n.");
    }

    if(command == Command.Encrypt || command == Command.Decrypt)
    {
      if(passwordOption == null && key == null)
      {
        failed = true;
        Console.WriteLine("ERROR: No key was specified.");
      }
      else if(i == args.Length)
      {
        failed = true;
        Console.WriteLine("ERROR: Expected file specification.");
      }
      else // otherwise we've successfully parsed everything
      {
        fileSpecs = new string[args.Length - i];
        // i advances along with j, so the loop copies every remaining argument.
        for(int j=0; i < args.Length; i++, j++) fileSpecs[j] = args[i];
      }
    }
    else if(command == Command.GenerateKey)
    {
      // gen takes exactly one argument after the options, the key file name.
      if(i != args.Length-1)
      {
        failed = true;
        Console.WriteLine(i == args.Length ? "ERROR: Expected key file name." : "ERROR: Unexpected argument " + args[i+1]);
      }
      else
      {
        keyFileName = args[i];
      }
    }
    else if(!forceHelp)
    {
      failed = true;
      Console.WriteLine("ERROR: A valid command must be specified first.");
    }

    if(forceHelp) ShowHelp(true);

    return !failed;
  }

  /// <summary>Reads data from a <see cref="Stream"/>.</summary>
  /// <param name="file">The <see cref="Stream"/> to read from.</param>
  /// <param name="length">The number of bytes to read.</param>
  /// <param name="throwOnEOS">If true, the method will throw <see cref="EndOfStreamException"/> if the
  /// end of the stream is reached before the requested number of bytes are read. If false, the method
  /// will return the bytes it could read without throwing.
  /// </param>
  static byte[] Read(Stream file, int length, bool throwOnEOS)
  {
    byte[] array = new byte[length];
    int index = 0;
    while(length != 0)
    {
      int read = file.Read(array, index, length);
      if(read == 0)
      {
        if(throwOnEOS) throw new EndOfStreamException();
        // When throwOnEOS is false, the array is shortened to the bytes actually read.
        array = array.Trim(index); // shrink the length if requested
        break;
      }
      index  += read;
      length -= read;
    }
    return array;
  }

  static bool ReadFile(string[] args, ref int index, out byte[] array, Func<string,byte[]> reader)
  {
    if(index < args.Length)
    {
      string fileName = args[index++];
      try
      {
        if(!File.Exists(fileName))
        {
          Console.WriteLine("ERROR: " + fileName + " does not exist or cannot be accessed.");
        }
        else
        {
          array = reader(fileName);
          return true;
        }
      }
      catch(Exception ex)
      {
        Console.WriteLine("ERROR: Unable to read " + fileName + ". " + ex.Message);
      }
    }
    
    array = null;
    return false;
  }

  static bool ReadKey(string[] args, ref int i, out byte[] key)
  {
    // At most KeySize bytes are read, so only a shorter file fails the length check in
    // ParseArguments.
    return ReadFile(args, ref i, out key,
        delegate(string path) { using(FileStream file = File.OpenRead(path)) return Read(file, KeySize, false); });
  }

  static bool ReadPasswordFile(string[] args, ref int i, out byte[] pwd)
  {
    return ReadFile(args, ref i, out pwd, delegate(string path) {
        using(FileStream file = File.OpenRead(path))
        {
          // hash long password files to reduce their length
          if(file.Length > KeySize) using(SHA256 hash = SHA256.Create()) return file.Hash(hash);
          // reading it this way will reject ridiculously long passwords, but that's not a problem
          else return Read(file, KeySize, false);
        }
    } );
  }

  /// <summary>Reads a 64-bit unsigned integer from the stream.</summary>
  static long ReadInt64(Stream file)
  {
    byte[] array = Read(file, 8, true);
    // Low word first, matching Write(Stream, long). A set top bit gives a negative long, which
    // fails the footer checks.
    return ReadUInt32(array, 0) | ((long)ReadUInt32(array, 4) << 32);
  }

  /// <summary>Reads a 32-bit unsigned integer from the specified array, in little-endian byte order.</summary>
  static uint ReadUInt32(byte[] array, int index)
  {
    return (uint)array[index] | ((uint)array[index+1]<<8) | ((uint)array[index+2]<<16) | ((uint)array[index+3]<<24);
  }

  /// <summary>Reads a string from the console without echoing the characters.</summary>
  static string ReadPassword()
  {
    StringBuilder sb = new StringBuilder();
    while(true)
    {
      ConsoleKeyInfo kp = Console.ReadKey(true);
      if(kp.KeyChar == '\n' || kp.KeyChar == '\r') break;
      else if(kp.KeyChar == '\b' && sb.Length != 0) sb.Remove(sb.Length-1, 1); // backspace
      else if(kp.KeyChar != '\0' && kp.KeyChar >= ' ') sb.Append(kp.KeyChar);
    }
    Console.WriteLine();
    return sb.ToString();
  }

  static void RenameFilesAndDirectories(Dictionary<string,string> filesToRename, Dictionary<string,string> directoriesToRename,
                                        ref bool failed)
  {
    Console.WriteLine("Renaming files and directories...");

    // first, rename all the files
    foreach(KeyValuePair<string,string> pair in filesToRename)
    {
      try
      {
        File.Move(pair.Key, Path.Combine(Path.GetDirectoryName(pair.Key), pair.Value)); // NOTE: we can't use newPath normally because it could be a completely different path
      }
      catch
      {
        failed = true;
        Console.WriteLine("ERROR: Couldn't rename " + pair.Key);
      }
    }

    if(recursive)
    {
      // then rename all the directories
      // if we encrypted all the files in d:\dir\a, d:\dir\b, and d:\dir\c, we may have unable to alter d:\dir, but we'll have
      // tried to rename d:\dir\a to x123x, d:\dir\b to x456x, and so forth because when encrypting or decrypting a file with -n,
      // we may not use the parent folder, as the folder may have already been  processed when some other file requested it to
      // be processed. for example, if we encrypt a,b,c similar to the above, when we go to encrypt them, we'll see that d:\dir
      // has already been scheduled for renaming, so won't bother encrypting it. this is necessary because if someone gives us
      // d:\movies with the file specification properly *, all the movies in the folder and all the subfolders would be encrypted
      // but the directory name would only be encrypted twice: once for the initial folder, and once for the deepest subfolder
      // containing files. as such, we need to rename the folders in a more complicated way.
      //
      // however, we can't just rename all the subdirectories because the user may have only encrypted a single subfolder. we need
      // to know which directories we've been asked to rename and which we just generated due to a child folder being renamed.

      // sort the directory paths so that deeper paths come first, and so that we always process a folder's path before its parent
      string[] directories = new string[directoriesToRename.Count];
      directoriesToRename.Keys.CopyTo(directories, 0);
      // Sorting by descending length renames deeper directories before their parents; renaming a
      // parent first would invalidate the children's paths.
      Array.Sort(directories, delegate(string a, string b) { return b.Length - a.Length; });

      // rename each directory which we'd been asked to rename
      foreach(string path in directories)
      {
        string newName = directoriesToRename[path];
        if(newName == null) continue; // skip parent directories which were generated as a result of child directories - we'll know because the value is null instead of the new directory name
        try
        {
          Directory.Move(path, Path.Combine(Path.GetDirectoryName(path), newName)); // NOTE: we can't use newPath normally because it could be a completely different path
        }
        catch
        {
          failed = true;
          Console.WriteLine("ERROR: Couldn't rename " + path);
        }
      }
    }
  }

  static unsafe void Scramble(byte[] data, int iterations, bool useRandomKey)
  {
    // Data is treated as 32-bit words, with at least four of them because the last four seed the
    // state.
    if(data.Length < 16 || (data.Length & 3) != 0) throw new ArgumentException();

    // initialize the state to some arbitrary values. the arbitrary values were randomly generated using a computer. initializing the state is important
    // to ensure that all the permutations *can* be non-uniform, so that for example all the permutations don't simply start at 0, 0, 0, 0
    uint[] state = new uint[] { 0x0D3C189E, 0x8F4744EF, 0x61E76946, 0x6F209E14 };

    if(useRandomKey) // if requested, use the RNG to initialize the state to something more random than the arbitrary values chosen above
    {
      byte[] rand = new byte[16];
      rng.GetBytes(rand);
      // Overwrites the four state words with the 16 random bytes.
      fixed(uint* pState = state) fixed(byte* pRand = rand) Unsafe.Copy(pRand, pState, rand.Length);
    }

    fixed(uint* pState = state) fixed(byte* pBytes = data)
    {
      uint* pInts = (uint*)pBytes;
      // length is the index of the last word, not the count. For a 32-byte key it is 7, so rounds
      // = 6 + 52 / 8 = 12 per iteration.
      uint length = (uint)data.Length/4 - 1;
      uint s = 0;

      // start with a permutation of the initial state based on the key
      pState[0] ^= pInts[length-3];
      pState[1] ^= pInts[length-2];
      pState[2] ^= pInts[length-1];
      pState[3] ^= pInts[length]; 

      // then perform the requested number of scrambling passes over the data
      while(--iterations >= 0)
      {
        // the body of the loop below was taken from the BTEA algorithm, and its use here was inspired by Corrected Block TEA
        uint rounds = 6 + 52 / (length+1);
        uint xi = pInts[length];
        do
        {
          s += 0x9e3779b9;
          uint e  = s >> 2 & 3;
          uint p;
          for(p = 0; p < length; p++)
          {
            uint xip1 = pInts[p+1];
            // In C#, & binds tighter than ^, so the state index is (p & 3) ^ e, always 0 to 3.
            xi = (pInts[p] += (xi >> 5 ^ xip1 << 2) + (xip1 >> 3 ^ xi << 4) ^ (s ^ xip1) + (pState[p & 3 ^ e] ^ xi));
          }
          uint x0 = *pInts;
          xi = (pInts[p] += (xi >> 5 ^ x0 << 2) + (x0 >> 3 ^ xi << 4) ^ (s ^ x0) + (pState[p & 3 ^ e] ^ xi));
        }
        while(--rounds > 0);

        // now permute the state based on s (which has been changed during the above passes)
        pState[0] = pInts[length - (s      & 3)];
        pState[1] = pInts[length - (s + 1  & 3)];
        pState[2] = pInts[length - (s + 2  & 3)];
        pState[3] = pInts[length - (s + 3  & 3)];
      }
    }
  }

  static void ShowHelp(bool showFullDetails)
  {
    Console.WriteLine(
@"USAGE: pad gen [options] <keyfile>
       pad enc [options] <filespec> [<filespec> ...]
       pad dec [options] <filespec> [<filespec> ...]
EXAMPLES: pad gen X:\key
          pad enc -k X:\key D:\movies\*.avi D:\downloads\*
          pad dec -k X:\key D:\movies\foo.avi");
    if(!showFullDetails)
    {
      Console.WriteLine("For more details, use pad -?");
      return;
    }

    Console.WriteLine(
@"
This program can create a key and encrypt or decrypt files with it.
Encrypting and decrypting are done in-place and the sizes of files are not
changed.

WARNING: This program is not intended as a replacement for more sophisticated
encryption software, like GPG or PGP. This program is designed for high-speed
encrypting of large files or large numbers of files, when speed is more
important than security.

COMMANDS:
gen [options] <keyfile>
  Generates a new key and saves it to the named file. If -p or -pf is used,
  the key will be generated based on a password. Using the same password again
  will allow you to regenerate the key. The key file should be kept secret,
  and it may be valuable to encrypt the key file with a real encryption
  program, like GPG.

  Examples:
  pad gen key             Generates a random key.
  pad gen -p key          Generates a key based on a password.
  pad gen -pf pfile key   Generates a key based on pfile.

enc [options] <filespec> [<filespec> ...]
  Encrypts the specified files. A key must be specified, with -k to use
  an existing key, -p or -pf to create a new key based on a password, or both
  -k and -p or -pf to use an existing key mixed with a password.

  Examples:
  pad enc -k kfile foo     Encrypts foo with a key taken from kfile.
  pad enc -p foo           Encrypts foo with a key generated from a password.
  pad enc -k kfile -p foo  Encrypts foo with a key taken from kfile and mixed
                           with a password.
  pad enc -k kfile -r -n D:\downloads\*
    Recursively encrypts all files in D:\downloads with a key taken from
    kfile, and encrypts the file names as well.
  pad enc -k kfile -r -n -e D:\downloads\*.png
    Recursively encrypts and renames all PNG files while preserving their
    extensions to make them easier to decrypt later.

dec [options] <filespec> [<filespec> ...]
  Decrypts the specified files. A key must be specified, with -k to use
  an existing key, -p or -pf to create a new key based on a password, or both
  -k and -p or -pf to use an existing key mixed with a password.

  Examples: See enc, above.

OPTIONS:
-e            File extensions will be preserved if -n is also used. This can
              make files easier to decrypt if you use a selective wildcard
              to encrypt them.
-k <keyfile>  Specifies that the named key file will be used during
              encrypting or decrypting.
-n            Specifies that the names of files should be encrypted and
              decrypted as well as the contents. If combined with -r,
              subdirectories containing matching files will also be renamed.
-p            When generating a key, the key will be generated using a
              password, which the program will prompt for. If the same
              options are used a second time, the same key will be
              generated. When encrypting or decrypting, if -k is used, the
              password will be mixed with the key.
-pf <file>    When generating a key, the key will be generated using the
              contents of the file as a seed. If the same options are used
              a second time, the same key will be generated. When
              encrypting or decrypting, if -k is used, the password file
              will be mixed with the key.
-r            Encrypts or decrypts files recursively.
-? -help /?   Displays this help message.

FILE SPECIFICATIONS:
A file specification is an absolute or relative path to a file, possibly
containing one or more of the standard wildcards in the file name portion.
(Wildcards must not be used in the directory portion.) An asterisk (*) will
match multiple characters and a question mark will match a single character.
Names with spaces should be enclosed in quotation marks.

If two file specifications reference the same file, the file will only be
processed once.

Good examples: *.png model.* file??.ext c:\path\* ""name with spaces.ext""
Bad example: c:\pictures\spain*\*.jpg");
  }

  /// <summary>Performs a simple XOR operation on the given data and key.</summary>
  static void SimpleXorBytes(byte[] data, byte[] key)
  {
    for(int dataIndex=0,keyIndex=0; dataIndex < data.Length; dataIndex++)
    {
      // The key cycles over the data. Callers must pass a non-empty key, which the mixing test
      // guarantees.
      data[dataIndex] ^= key[keyIndex];
      if(++keyIndex == key.Length) keyIndex = 0;
    }
  }

  /// <summary>Writes a 32-bit unsigned integer to the specified array, in little-endian byte order.</summary>
  static void Write(byte[] array, int index, uint value)
  {
    array[index]   = (byte)value;
    array[index+1] = (byte)(value>>8);
    array[index+2] = (byte)(value>>16);
    array[index+3] = (byte)(value>>24);
  }

  /// <summary>Writes a 64-bit unsigned integer to the stream.</summary>
  static void Write(Stream file, long value)
  {
    byte[] array = new byte[8];
    Write(array, 0, (uint)value);
    Write(array, 4, (uint)(value>>32));
    file.Write(array, 0, 8);
  }

  enum Command { Invalid, Encrypt, Decrypt, GenerateKey };

  /// <summary>
  /// The footer appended on encryption is 8 + 16 + 16 + 20 = 60 bytes: the original length
  /// (little-endian), the IV, random verification bytes, and SHA-1 of key, IV and verification
  /// bytes.
  /// </summary>
  const int KeySize = 32, BlockSize = 16, SaltSize = 16, HashSize = 20, FooterSize = 8+BlockSize+SaltSize+HashSize;

  const int ScrambleIterations = 1000000;

  static byte[] key, pwd;
  static string[] fileSpecs;
  static string keyFileName;
  static Command command;
  static bool scramble=true, preserveExtensions, readPassword, recursive, rename;
  static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
  static readonly char[] invalidNameChars = Path.GetInvalidFileNameChars();
}

} // namespace pad
