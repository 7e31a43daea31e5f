"""Stand-in for the game's build tool, tools\\build_game.py, which lifts and recompiles the game.

Takes the extracted disc folder, or none for the disc already extracted, and --movies or
--no-movies. It copies the disc into private\\imported-disc\\disc, gives the build named after the
disc folder its own folder under build\\ with the game stand-in as its runners, and records it in
private\\build.json with its play disc folder, which the launcher makes on first play. A disc image
(.iso) it cannot read.
"""
import json
import os
import re
import shutil
import sys
import time

tools = os.path.dirname(os.path.abspath(__file__))
root = os.path.dirname(tools)
private = os.path.join(root, 'private')
extracted = os.path.join(private, 'imported-disc', 'disc')


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def step(line):
    print(line, flush=True)
    time.sleep(1)


def copy(source, target, ignore=None):
    if os.path.isdir(target):
        shutil.rmtree(target)
    shutil.copytree(source, target, ignore=ignore)


def main(args):
    movies = '--no-movies' not in args
    sources = [a for a in args if not a.startswith('--')]
    source = sources[0] if sources else None
    receipt_path = os.path.join(private, 'imported-disc', 'receipt.json')
    if source is None:
        if not os.path.isfile(os.path.join(extracted, 'default.xbe')):
            fail('No disc given and none extracted: choose your DOA3 disc folder')
        with open(receipt_path) as receipt:
            name = json.load(receipt).get('name', 'disc')
    elif source.lower().endswith('.iso'):
        fail('Cannot read the disc image %s: extract the disc and choose its folder' % source)
    elif not os.path.isfile(os.path.join(source, 'default.xbe')):
        fail('%s is no extracted DOA3 disc: default.xbe is missing' % source)
    else:
        name = os.path.basename(os.path.normpath(source))
        step('Reading the disc in %s' % source)
        step('Copying the disc to private\\imported-disc' + ('' if movies else ' without movies'))
        if os.path.realpath(source) != os.path.realpath(extracted):
            copy(source, extracted, None if movies else shutil.ignore_patterns('*.xmv'))
        with open(receipt_path, 'w') as receipt:
            json.dump({'name': name, 'source': source, 'movies': movies}, receipt)

    folder = re.sub(r'[^A-Za-z0-9._-]+', '-', name)
    step('Lifting default.xbe')
    step('Recompiling %s' % name)
    build_dir = os.path.join(root, 'build', folder)
    os.makedirs(build_dir, exist_ok=True)
    for runner in ('recomp_program_runner.exe', 'recomp_program_runner_vulkan.exe'):
        shutil.copy(os.path.join(tools, 'recomp_program_runner.exe'), os.path.join(build_dir, runner))

    record_path = os.path.join(private, 'build.json')
    try:
        with open(record_path) as record_file:
            installed = json.load(record_file).get('installed')
    except (OSError, ValueError, AttributeError):
        installed = None
    installed = [i for i in installed or [] if isinstance(i, dict) and i.get('version') != name]
    installed.append({'version': name, 'play_disc': 'play-' + folder, 'xbe': 'default.xbe',
                      'build_dir': 'build\\' + folder})
    with open(record_path, 'w') as record_file:
        json.dump({'installed': installed}, record_file, indent=2)
    print('Installed %s' % name)


if __name__ == '__main__':
    main(sys.argv[1:])
