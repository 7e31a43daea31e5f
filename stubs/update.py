"""Stand-in for the updater, tools\\update.py, and the release server it asks.

The releases are the folders under the one that LAUNCHER_RELEASES names, each named by its version
and holding the package's files. check exits 2 when the newest is newer than VERSION beside
Launcher.exe, else 0; install copies the newest over the launcher's folder and exits 3; a failure
exits 1.
"""
import os
import re
import shutil
import sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def number(version):
    return [int(n) for n in re.findall(r'\d+', version)]


def fail(message):
    print(message, file=sys.stderr)
    return 1


def main(command):
    releases = os.environ.get('LAUNCHER_RELEASES')
    if not releases or not os.path.isdir(releases):
        return fail('Cannot reach the release server: no release folder %s' % (releases or '(LAUNCHER_RELEASES is not set)'))
    versions = [v for v in os.listdir(releases) if os.path.isdir(os.path.join(releases, v))]
    if not versions:
        return fail('The release server has no releases')
    newest = max(versions, key=number)
    with open(os.path.join(root, 'VERSION')) as version_file:
        current = version_file.read().strip()
    if command == 'check':
        if number(newest) > number(current):
            print('Version %s is available' % newest)
            return 2
        print('The launcher is up to date (version %s)' % current)
        return 0
    if command == 'install':
        source = os.path.join(releases, newest)
        for folder, _, files in os.walk(source):
            target = os.path.join(root, os.path.relpath(folder, source))
            os.makedirs(target, exist_ok=True)
            for name in files:
                # A new file is renamed into place, so a running program keeps its old one.
                shutil.copy2(os.path.join(folder, name), os.path.join(target, name + '.new'))
                os.replace(os.path.join(target, name + '.new'), os.path.join(target, name))
        print('Version %s is installed. The launcher starts again' % newest)
        return 3
    return fail('Unknown command: %s' % command)


if __name__ == '__main__':
    sys.exit(main(sys.argv[1] if len(sys.argv) > 1 else ''))
